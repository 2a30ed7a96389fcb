/*
 * Section kinds for release notes: new features, improvements, bug fixes and initial release.
 */
namespace PELRELOR.ViewModel.DialogViewModel;

public enum ReleaseSectionType
{
    NewFeatures,
    Improvements,
    BugFixes,
    InitialRelease
}
