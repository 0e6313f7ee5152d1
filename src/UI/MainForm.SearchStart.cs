/*
 * Validates the search form and, if every check passes, starts a search on the worker. The checks
 * run in order and stop at the first failure: a search already running, an empty folder or query,
 * an invalid regex, no content target, or a path that does not exist. A single file must have a
 * known or custom text extension. A folder flagged by SystemFolderGuard needs a Yes, asked once
 * per full path. After the checks it records history, clears old results, builds SearchOptions and
 * passes them to _worker.StartAsync.
 */
using Sylavo.Core;
using Sylavo.Core.Ocr;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    /// <summary>名前ヒットを開く時の動作。</summary>
    internal enum NameOpenAction
    {
        OpenFolder = 0,
        SelectInExplorer = 1,
    }

    /// <summary>入力を検証してから検索を開始する。条件が揃わなければ警告して何もしない。</summary>
    private async Task SearchBtnClickAsync()
    {
        // Returns silently while a search runs, so repeated clicks cannot start a second one.
        if (_isSearching) return;

        if (string.IsNullOrWhiteSpace(_folderBox.Text))
        {
            Msg.Warn(this, "MsgNoFolder");
            return;
        }
        if (string.IsNullOrWhiteSpace(_queryBox.Text))
        {
            Msg.Warn(this, "MsgNoQuery");
            return;
        }
        // The regex and target checks apply only outside simple mode, whose options are rebuilt
        // separately below.
        if (_regexChk.Checked && !_simpleMode)
        {
            string regexError = ExcelSearcher.ValidateRegex(_queryBox.Text);
            if (regexError != null)
            {
                Msg.Warn(this, "MsgInvalidRegex", regexError);
                return;
            }
        }
        if (!_simpleMode && !_cellChk.Checked && !_shapeChk.Checked && !_commentChk.Checked && !_formulaChk.Checked)
        {
            Msg.Warn(this, "MsgNoTarget");
            return;
        }

        // Whitespace is trimmed first and then surrounding double quotes, so a pasted "C:\data"
        // becomes C:\data.
        string folder = _folderBox.Text.Trim().Trim('"');
        bool isFile = File.Exists(folder);
        if (!isFile && !Directory.Exists(folder))
        {
            Msg.Warn(this, "MsgFolderNotFound");
            return;
        }

        if (isFile)
        {
            string ext = Path.GetExtension(folder).ToLowerInvariant();
            // A custom text extension counts only outside simple mode with the unlocked edition,
            // and it skips both the known-extension check and the disabled-target check below.
            bool isCustomText = !_simpleMode && EditionService.IsFeatureUnlocked
                && _settings.CustomTextExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
            // Image files are searchable only while OCR search is active.
            bool searchable = SearchTargets.IsKnownExtension(ext)
                && (!SearchTargets.IsImageExtension(ext) || OcrSearchActive());
            if (!searchable && !isCustomText)
            {
                Msg.Warn(this, "MsgFileNotSearchable");
                return;
            }
            if (!_simpleMode && !isCustomText && !SearchTargets.IsExtensionEnabled(ext, _settings.DisabledSearchTargets))
            {
                Msg.Warn(this, "MsgFileTargetOff");
                return;
            }
        }

        if (!isFile)
        {
            string fullPath;
            try
            {
                // The full path is the key for remembered confirmations; if normalizing throws,
                // the raw text is used instead.
                fullPath = Path.GetFullPath(folder);
            }
            catch (Exception ex)
            {
                AppLog.Debug("SearchBtnClickAsync.GetFullPath", ex);
                fullPath = folder;
            }
            bool recursive = _simpleMode ? _simpleRecursiveChk.Checked : _recursiveChk.Checked;
            if (SystemFolderGuard.RequiresConfirmation(fullPath, recursive) && !_confirmedSystemFolders.Contains(fullPath))
            {
                if (LocalizedMessageBox.Show(this,
                        LocaleManager.Get("MsgSystemFolderConfirm"),
                        LocaleManager.Get("MsgConfirm"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    // Declining, which is also the default button, aborts before any history or UI
                    // state changes.
                    return;
                }
                // Remembered for the life of the form, so later searches of the same folder are
                // not asked again.
                _confirmedSystemFolders.Add(fullPath);
            }
        }

        _settings.AddFolderHistory(folder);
        RefreshFolderHistory();
        // The query list is refreshed only when Add returns true.
        if (_searchHistory.Add(_queryBox.Text))
        {
            RefreshQueryHistory();
        }
        CancelFolderPreview();
        ClearAllResults();
        _isRetrySearch = false;
        BeginSearchUiState();

        List<string> kinds;
        // A folder uses the selected kinds, while a single file gets fixed kinds, with "name"
        // added only when _kind[3] is set.
        if (!isFile)
            kinds = SelectedKinds();
        else if (!_kind[3])
            kinds = ["table", "doc", "text"];
        else
            kinds = ["table", "doc", "text", "name"];

        // The width and kana flags count only when their checkboxes are laid out, so a hidden
        // checked box has no effect. Images are searched for a single file or when the image kind
        // is selected.
        _lastSearchOptions = new SearchOptions
        {
            Folder = folder,
            Query = _queryBox.Text,
            Recursive = _recursiveChk.Checked,
            ExactMatch = _exactMatchChk.Checked,
            CaseSensitive = _caseSensitiveChk.Checked,
            DistinguishWidth = IsLaidOut(_fullWidthChk) && _fullWidthChk.Checked,
            UnifyKana = IsLaidOut(_unifyKanaChk) && _unifyKanaChk.Checked,
            UseRegex = _regexChk.Checked,
            SearchCells = _cellChk.Checked,
            SearchShapes = _shapeChk.Checked,
            SearchComments = _commentChk.Checked,
            SearchFormulas = _formulaChk.Checked,
            SearchAuxParts = _auxPartChk.Checked,
            SearchHidden = _hiddenChk.Checked,
            DisabledTargets = _settings.DisabledSearchTargets.ToList(),
            DisabledSearchContents = _settings.DisabledSearchContents.ToList(),
            CustomTextExtensions = EditionService.IsFeatureUnlocked
                ? _settings.CustomTextExtensions.ToList()
                : new List<string>(),
            SearchKinds = kinds,
            SkipCloudOnlyFiles = _settings.SkipCloudOnlyFiles,
            OcrActive = OcrSearchActive(),
            SearchImageFiles = isFile || ImageKindSelected(),
            OcrLanguages = OcrSettings.Languages(_settings, LocaleManager.Current),
            OcrCacheEnabled = _settings.OcrCacheEnabled,
        };

        if (_simpleMode)
        {
            // Simple mode discards the options above. Kinds are passed as null when the edition is
            // unlocked or the target is a file, and as the selected kinds otherwise.
            _lastSearchOptions = SimpleSearchOptions(folder, _queryBox.Text, _simpleRecursiveChk.Checked,
                EditionService.IsFeatureUnlocked || isFile ? null : SelectedKinds());
        }

        // The options stay in _lastSearchOptions after the call, and the second argument is null.
        await _worker.StartAsync(_lastSearchOptions, null);
    }
}
