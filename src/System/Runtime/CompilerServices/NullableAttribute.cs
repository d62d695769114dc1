namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
#pragma warning disable CS0436 // 类型与继承网络中导入的类型冲突
    internal sealed class NullableAttribute : Attribute
#pragma warning restore CS0436 // 类型与继承网络中导入的类型冲突
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// The single-byte form applies one flag to the whole type; 0 means oblivious, 1
        /// non-nullable and 2 nullable.
        /// </summary>
        public NullableAttribute(byte c) => NullableFlags = new[] { c };
        /// <summary>
        /// The array form holds one flag per type in the flattened type, so List&lt;string?&gt;
        /// gives { 1, 2 }.
        /// </summary>
        public NullableAttribute(byte[] c) => NullableFlags = c;
    }
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
#pragma warning disable CS0436 // 类型与继承网络中导入的类型冲突
    internal sealed class NullableContextAttribute : Attribute
#pragma warning restore CS0436 // 类型与继承网络中导入的类型冲突
    {
        public readonly byte Flag;
        /// <summary>
        /// Default flag for members inside the annotated scope that carry no NullableAttribute.
        /// </summary>
        public NullableContextAttribute(byte c) => Flag = c;
    }
}
