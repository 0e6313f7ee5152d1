namespace Sylavo.Core;

/// <summary>右クリックメニューの登録設定（ShiftOnly = Shift+右クリックでだけ出す）</summary>
public sealed record ContextMenuSettings(bool ShiftOnly);
