/*
 * Registers the insight services. The static API is configured from configuration at registration
 * time, before any service is resolved. The queue is a singleton that also runs as a hosted
 * service, and the skill and step clients are singletons. Skill handlers are found by reflection
 * and registered as scoped services.
 */
using System.Reflection;
using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GarsaNex.Utility.Insight;

/// 依赖注入配置；队列作为托管服务启动
public static class InsightExtensions
{
    public static IServiceCollection AddInsight(this IServiceCollection services, IConfiguration configuration)
    {
        InsightApi.Configure(configuration);
        services.AddSingleton<InsightQueue>();
        // Resolving the registered singleton here makes the hosted instance the same object that
        // consumers get injected.
        services.AddHostedService(sp => sp.GetRequiredService<InsightQueue>());
        services.AddSingleton<IInsightSkillClient, InsightSkillClient>();
        services.AddSingleton<IInsightStepClient, InsightStepClient>();
        return services;
    }

    /// 扫描程序集，注册其中所有 InsightSkillHandler 派生类为 Scoped 服务
    public static IServiceCollection AddInsightSkills(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(type =>
            type is { IsClass: true, IsAbstract: false } && typeof(InsightSkillHandler).IsAssignableFrom(type)))
        {
            services.AddScoped(type);
        }
        return services;
    }
}
