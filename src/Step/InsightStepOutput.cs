namespace GarsaNex.Utility.Insight.Step;

/// 强类型步骤结果的基类，派生类的属性对应输出 JSON 的各字段
public abstract class InsightStepOutput;
