/*
 * Loads release notes from the API service for the current UI language and turns them into version
 * entries for a dialog. LoadAsync groups the raw rows by version and joins each note category
 * across those rows. AddSectionIfNotEmpty then splits each joined text into trimmed bullet items.
 * Versions left with no sections are dropped, and the rest are sorted newest first and copied into
 * the bound Versions collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;

using PELRELOR.Contracts.Services;
using PELRELOR.Shared.Services;

namespace PELRELOR.ViewModel.DialogViewModel
{
    /// <summary>
    /// 릴리스 노트 다이얼로그 VM.
    /// 서버에서 받은 노트를 버전별로 묶어 새 기능 / 개선 / 버그 수정 섹션으로 구성한다.
    /// </summary>
    public partial class ReleaseNotesVM : ObservableObject
    {
        private readonly IApiService apiService;
        private readonly IDialogService dialogService;

        public ObservableCollection<ReleaseNoteVersion> Versions { get; } = new();

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string? errorMessage;

        /// <summary>
        /// Both services come from Ioc.Default, so they must be registered before this VM is
        /// constructed, because GetRequiredService throws otherwise.
        /// </summary>
        public ReleaseNotesVM()
        {
            apiService = Ioc.Default.GetRequiredService<IApiService>();
            dialogService = Ioc.Default.GetRequiredService<IDialogService>();
        }

        public async Task LoadAsync()
        {
            // A call made while an earlier load is still running returns at once instead of
            // sending a second request.
            if (IsLoading)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ErrorMessage = null;

                // Falls back to CurrentCulture when CurrentUICulture is null, and only the
                // two-letter ISO code, such as "en", is sent.
                string culture = (CultureInfo.CurrentUICulture ?? CultureInfo.CurrentCulture).TwoLetterISOLanguageName;

                var response = await apiService.GetReleaseNotesAsync(culture);
                // 같은 버전의 여러 row 를 하나로 묶는다.
                var versions = new List<ReleaseNoteVersion>();

                foreach (var group in response.Items.GroupBy(x => x.Version))
                {
                    // The date and the latest flag come from the first row of the group, and later
                    // rows of the same version only add note text.
                    var first = group.First();
                    var version = new ReleaseNoteVersion
                    {
                        Version = first.Version,
                        ReleaseDate = first.ReleasedAt,
                        IsLatest = first.IsLatest,
                    };

                    // Blank entries are dropped before joining, so rows with NewNotes "A" and ""
                    // give just "A". When every row is blank the result is an empty string and no
                    // section is added.
                    var newNotes = string.Join(Environment.NewLine,
                        group.Select(x => x.NewNotes).Where(s => !string.IsNullOrWhiteSpace(s)));
                    var improvementNotes = string.Join(Environment.NewLine,
                        group.Select(x => x.ImprovementNotes).Where(s => !string.IsNullOrWhiteSpace(s)));
                    var bugfixNotes = string.Join(Environment.NewLine,
                        group.Select(x => x.BugfixNotes).Where(s => !string.IsNullOrWhiteSpace(s)));
                    AddSectionIfNotEmpty(version, ReleaseSectionType.NewFeatures,    Properties.Resource.Title_NewFeatures,    newNotes);
                    AddSectionIfNotEmpty(version, ReleaseSectionType.Improvements,   Properties.Resource.Title_Improvements,   improvementNotes);
                    AddSectionIfNotEmpty(version, ReleaseSectionType.BugFixes,       Properties.Resource.Title_BugFixes,       bugfixNotes);

                    if (version.Sections.Count > 0)
                    {
                        versions.Add(version);
                    }
                }

                // 출시일 기준 내림차순 정렬
                var sorted = versions
                    .OrderByDescending(x => x.ReleaseDate)
                    .ToList();

                // After sorting, only the oldest entry gets IsLast set to true, so three versions
                // get false, false, true.
                for (int i = 0; i < sorted.Count; i++)
                {
                    sorted[i].IsLast = (i == sorted.Count - 1);
                }

                // The bound collection is replaced only after every version has been built, so an
                // exception thrown earlier leaves the previous list in place.
                Versions.Clear();
                foreach (var v in sorted)
                {
                    Versions.Add(v);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = string.Format(Properties.Resource.ReleaseNotes_LoadError, ex.Message);
                dialogService.ShowError(ErrorMessage);
            }
            finally
            {
                // Reset in finally so that a failed load does not block later calls at the guard
                // at the top.
                IsLoading = false;
            }
        }

        /// <summary>
        /// 줄바꿈으로 구분된 원본 텍스트를 불릿 항목 리스트로 변환해 섹션에 추가한다.
        /// 빈 줄('') 은 건너뛰고, 줄 양 끝 공백은 제거한다.
        /// 해당 섹션에 채울 텍스트가 없으면 섹션 자체를 스킵한다.
        /// </summary>
        private static void AddSectionIfNotEmpty(ReleaseNoteVersion version, ReleaseSectionType type, string title, string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return;
            }

            var section = new ReleaseNoteSection
            {
                Type  = type,
                Title = title,
            };

            // Splitting on both CR and LF with RemoveEmptyEntries handles Windows line endings:
            // "A\r\nB" gives "A" and "B" with no empty piece between them.
            foreach (var line in rawText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = line.Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                section.Items.Add(item);
            }

            // Text made only of separators and spaces yields no items, and then no empty section
            // is added.
            if (section.Items.Count > 0)
            {
                version.Sections.Add(section);
            }
        }
    }
}
