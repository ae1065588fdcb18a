using System;

namespace SytaRio.Services.Licensing;

/// <summary>
/// 默认评估许可的结果，供服务调用方使用。
/// <para>record 语义：结构相等 + 不可变，供服务接口/测试断言使用。</para>
/// </summary>
public sealed record EvalOutcome(string? License, Guid LicId, Guid ActivationId, string Status, DateTimeOffset? ValidUntil);

/// <summary>
/// 应用激活结果：ActivationId 为激活标识，Reused 表复用已有激活。
/// record 语义：结构相等 + 不可变，供服务接口/测试断言使用。
/// </summary>
public sealed record ActivateOutcome(string License, Guid ActivationId, bool Reused);
