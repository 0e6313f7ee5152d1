/*
 * Keeps a caller-owned list of favourite folders and builds the folder dropdown choices from it.
 * Every entry point first runs the input through Normalize, which trims whitespace and then double
 * quotes. The cleaned value is compared ordinally against the stored strings, and a value that
 * ends up empty is refused. Toggle and Remove change the caller's list in place, and Toggle stops
 * adding once MaxFavorites is reached. BuildDropDownItems merges favourites and history into one
 * deduplicated list.
 */
namespace Sylavo.Core;

/// <summary>
/// フォルダのドロップダウンに出す選択肢。NativeDialogs（Windows依存）に依存しないため、
/// ここに置いてLinuxのテストからも直接確かめられるようにしている。
/// IsFavorite はドロップダウンで別項目にするためのしるし。
/// </summary>
internal readonly record struct FolderDropDownItem(string Path, bool IsFavorite);

/// <summary>
/// フォルダのお気に入り（入力欄のドロップダウン先頭に固定表示される保存済みフォルダ）を
/// 増やす・減らす・最大15件で打ち切る処理のうち、OSに依存しない純粋な判断だけをここに置く。
/// 引数は文字列の一覧だけのため、Linux で実際に動かして確かめられる。
/// </summary>
public static class FolderFavorites {
    /// <summary>
    /// 渡ってきたフォルダの文字列を、前後の空白と二重引用符を取り除いた形に整える。
    /// null は空文字になる。比較は大文字小文字を区別する完全一致（Ordinal）で行う。
    /// 空文字になった値は、お気に入りの追加・削除の対象にならない。
    /// </summary>
    public static string Normalize(string? folder) => folder?.Trim().Trim('"') ?? string.Empty;

    /// <summary>
    /// 指定したパスが、渡されたお気に入りの一覧に入っているかを判定する。
    /// あいまい一致ではなく、正規化した上での完全一致で判定する。
    /// 空文字（正規化後）の場合は常に false を返す。
    /// </summary>
    public static bool Contains(IReadOnlyList<string> favorites, string? folder) {
        // Stored entries are compared as they are, so they match only if they were saved in
        // normalized form. Quotes are stripped after whitespace, so a quoted value with inner
        // padding such as "\" a \"" normalizes to " a " with its spaces kept.
        string normalized = Normalize(folder);
        if (normalized.Length == 0) return false;
        foreach (string fav in favorites) {
            if (string.Equals(fav, normalized, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only Toggle checks this cap; Remove and BuildDropDownItems do not.
    /// </summary>
    const int MaxFavorites = Limits.FavoriteFolderMax; // 件数のハードリミット

    /// <summary>
    /// お気に入りに入っていなければ末尾に追加し、入っていれば取り除くトグル処理。
    /// </summary>
    /// <param name="favorites">呼び出し元のお気に入り一覧（追加・削除した結果をそのまま反映する）。</param>
    /// <returns>空で受け付けなかった・取り除いた・15件の上限で追加しなかった・追加した、のいずれか。</returns>
    public static FavoriteToggleResult Toggle(List<string> favorites, string? folder) {
        string normalized = Normalize(folder);
        if (normalized.Length == 0) return FavoriteToggleResult.Rejected;
        // Removal is tried before the limit check, so a full list can still drop an existing
        // entry. List.Remove deletes only the first matching entry.
        if (favorites.Remove(normalized)) return FavoriteToggleResult.Removed;
        // Using >= means a list that already holds more entries than the cap also refuses further
        // additions.
        if (favorites.Count >= MaxFavorites) return FavoriteToggleResult.LimitReached;
        favorites.Add(normalized);
        return FavoriteToggleResult.Added;
    }

    /// <summary>
    /// 指定したフォルダをお気に入りから外す。取り除いたかどうかを bool で返す
    /// （空文字の場合は何もせず false）。
    /// </summary>
    public static bool Remove(List<string> favorites, string? folder) {
        string normalized = Normalize(folder);
        // The short-circuit means an empty value is never searched for or removed.
        return normalized.Length != 0 && favorites.Remove(normalized);
    }

    /// <summary>
    /// お気に入り（favorites）をドロップダウンの先頭にまとめ、
    /// 履歴（history）をその後ろにつなげた選択肢一覧を作る。
    /// 同じ値が重複していた場合は最初の1件だけを残し、お気に入りに入っている値は履歴側では無視する
    /// （ドロップダウンが無駄に長くならないように）。空白だけの値は除く。
    /// 履歴の順番は呼び出し側が渡してくる順をそのまま保つ。
    /// </summary>
    /// <param name="favorites">現在あるお気に入り（保存してある並びのまま）。</param>
    /// <param name="history">直近に開いた順のフォルダ一覧。</param>
    /// <returns>ドロップダウンの表示順（お気に入り→未登録の履歴）の一覧。</returns>
    internal static IReadOnlyList<FolderDropDownItem> BuildDropDownItems(
        IReadOnlyList<string> favorites, IReadOnlyList<string> history) {
        // The capacity is the upper bound, reached when every entry of both inputs is kept.
        var items = new List<FolderDropDownItem>(favorites.Count + history.Count);
        // A single ordinal set shared by both loops is what lets history skip paths already shown
        // as favourites. For example, favourites [A] and history [B, A] give A (favourite) then B.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string fav in favorites) {
            // Entries are not normalized here, so "a" and " a" both appear as separate items.
            if (!string.IsNullOrWhiteSpace(fav) && seen.Add(fav))
                items.Add(new FolderDropDownItem(fav, true));
        }
        foreach (string hist in history) {
            if (!string.IsNullOrWhiteSpace(hist) && seen.Add(hist))
                items.Add(new FolderDropDownItem(hist, false));
        }
        return items;
    }
}
