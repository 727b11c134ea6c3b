namespace GarsaNex.Utility.Insight.Tests;

/// 共用替身服务端的测试依次运行：InsightApi 是静态的
[CollectionDefinition("Insight")]
public sealed class InsightCollection : ICollectionFixture<InsightFixture>;
