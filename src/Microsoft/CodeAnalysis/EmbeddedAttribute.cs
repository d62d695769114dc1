using System;

namespace Microsoft.CodeAnalysis;
#pragma warning disable CS0436 // 类型与继承网络中导入的类型冲突
/// <summary>
/// This is defined locally because net462 does not provide it. The compiler-generated attributes
/// need a type with this name.
/// </summary>
internal sealed class EmbeddedAttribute : Attribute
{ }
#pragma warning restore CS0436 // 类型与继承网络中导入的类型冲突
