namespace Evmevik.Application.UploadBadgeOfflineRefitInternalGenerated
{
	using System;

	/// <summary>
	/// RefitInternalGenerated
	/// </summary>
	[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited=false)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	sealed class PreserveAttribute : global::System.Attribute
	{
	}
}
