/*
 * An internal marker attribute, applied to the request classes in this assembly, that may be
 * placed on types, members and delegates.
 */
namespace Lantevel.ClientRefitInternalGenerated
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : global::System.Attribute
    {
        /// <summary>
        /// AllMembers and Conditional are plain public fields, so they are set by name where the
        /// attribute is used, e.g. [Preserve(AllMembers = true)].
        /// </summary>
        public bool AllMembers;

        public bool Conditional;
    }
}
