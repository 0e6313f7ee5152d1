/*
 * Holds a set of searchable content kinds as one 64-bit mask, one bit per SearchContentKind value.
 * A scope is built from group toggles and per-kind opt-outs, narrowed with With, Without and
 * WithoutGroup, and queried with Has and HasAny. Group membership is not stored: it is expanded
 * into bits from SearchContentKinds.InGroup each time it is needed. The scope also wraps
 * search-hit and image callbacks so that items flagged as hidden are dropped unless the matching
 * Hidden kind is in the mask. Every modifier returns a new instance, and equality compares only
 * the mask.
 */
using System.Collections.Generic;
using System.Linq;
using Sylavo.Core.Models;
using Sylavo.Core.Ocr;

namespace Sylavo.Core;

/// <summary>
/// 検索スコープ（どの内容を走査・ヒットさせるか）の集合。ビットマスクで持つ値型。
/// 新しい検索対象は <see cref="SearchContentKind"/> と対応する <see cref="SearchContentGroup"/> を足すだけで
/// ここの API 群を通して組み込める。呼び出し側は「どの kind がどのグループに属するか」を知らなくていい。
/// </summary>
public sealed class SearchScope : System.IEquatable<SearchScope>
{
    /// <summary>
    /// The mask is fixed at construction, which is what lets All, Default and None be shared static
    /// instances.
    /// </summary>
    private readonly ulong _bits;

    private SearchScope(ulong bits)
    {
        _bits = bits;
    }

    /// <summary>
    /// For example, a kind whose integer value is 3 maps to 1UL &lt;&lt; 3, which is 8 (binary
    /// 1000).
    /// </summary>
    private static ulong Bit(SearchContentKind kind) => 1UL << (int)kind;

    /// <summary>
    /// Ors together the bits of every kind that InGroup lists for the group. A group with no kinds
    /// gives 0, so HasAny on it is false and WithoutGroup leaves the mask unchanged.
    /// </summary>
    private static ulong GroupBits(SearchContentGroup group) =>
        SearchContentKinds.InGroup(group).Aggregate(0UL, (acc, k) => acc | Bit(k));

    /// <summary>指定の検索対象種別が含まれているか。</summary>
    public bool Has(SearchContentKind kind) => (_bits & Bit(kind)) != 0;

    /// <summary>指定グループのいずれかの種別が含まれているか。</summary>
    public bool HasAny(SearchContentGroup group) => (_bits & GroupBits(group)) != 0;

    /// <summary>渡した種別のいずれかが含まれているか。</summary>
    public bool HasAny(params SearchContentKind[] kinds) => kinds.Any(Has);

    /// <summary>
    /// bool 5本（テキスト/図形/コメント/数式/その他）＋隠し対象群から組み立てる。
    /// <paramref name="disabledKinds"/> は利用者が個別に外した検索対象種別の名前で、
    /// 解釈できた <see cref="SearchContentKind"/> をスコープから除く。
    /// </summary>
    public static SearchScope FromGroups(bool body, bool shapes, bool comments, bool formulas,
        bool others, bool hidden = true, IEnumerable<string> disabledKinds = null)
    {
        // The group toggles only add bits and run first, so the disabled-kind pass below removes a
        // kind even when its group was switched on.
        ulong bits = 0;
        if (body) bits |= GroupBits(SearchContentGroup.Body);
        if (shapes) bits |= GroupBits(SearchContentGroup.Shapes);
        if (comments) bits |= GroupBits(SearchContentGroup.Comments);
        if (formulas) bits |= GroupBits(SearchContentGroup.Formulas);
        if (others) bits |= GroupBits(SearchContentGroup.Others);
        if (hidden) bits |= GroupBits(SearchContentGroup.Hidden);

        // A null list skips this pass. Names that TryParse rejects are ignored, so unknown entries
        // in settings do not stop the scope from being built, and a name listed twice is simply
        // cleared twice.
        if (disabledKinds is not null)
        {
            foreach (string name in disabledKinds)
            {
                if (SearchContentKinds.TryParse(name, out var kind))
                    bits &= ~Bit(kind);
            }
        }

        return new SearchScope(bits);
    }

    /// <summary>
    /// 既存の bool 4本（テキスト/図形/コメント/数式）＋補助部品から組み立てる。
    /// </summary>
    public static SearchScope FromFlags(bool cells, bool shapes, bool comments,
        bool formulas = false, bool auxParts = true) =>
        FromGroups(cells, shapes, comments, formulas, auxParts);

    /// <summary>種別を足した（<paramref name="on"/> が false なら除いた）新しいスコープを返す。</summary>
    public SearchScope With(SearchContentKind kind, bool on = true)
        => new(on ? _bits | Bit(kind) : _bits & ~Bit(kind));

    /// <summary>指定種別を除いた新しいスコープを返す（複数可）。</summary>
    public SearchScope Without(params SearchContentKind[] kinds)
        => new(kinds.Aggregate(_bits, (acc, k) => acc & ~Bit(k)));

    /// <summary>指定グループを丸ごと除いた新しいスコープを返す。</summary>
    public SearchScope WithoutGroup(SearchContentGroup group)
        => new(_bits & ~GroupBits(group));

    /// <summary>
    /// 検索ヒットのコールバックを、非表示の対象群が外されていたら握りつぶすように包む
    /// （検索元がまだ拾ってくる段階でも、ここを通れば出力されない）。全部含むなら素通し。
    /// </summary>
    public System.Action<SearchResult> HiddenFilter(System.Action<SearchResult> onMatch)
    {
        // The three flags are read once, when the wrapper is created. If all three are set, the
        // original delegate is returned unwrapped and no extra call is made per hit.
        bool sheets = Has(SearchContentKind.HiddenSheets);
        bool cells = Has(SearchContentKind.HiddenCells);
        bool shapes = Has(SearchContentKind.HiddenShapes);
        if (sheets && cells && shapes) return onMatch;
        return r =>
        {
            // A hit is dropped if any of its hidden flags lacks the matching kind. For example, a
            // hit with both HiddenSheet and HiddenCell set passes only when both HiddenSheets and
            // HiddenCells are in the scope.
            if (!sheets && r.HiddenSheet) return;
            if (!cells && r.HiddenCell) return;
            if (!shapes && r.HiddenShape) return;
            onMatch(r);
        };
    }

    /// <summary>非表示スライド・非表示図形上の行をスキャンに含めるか。</summary>
    public bool AllowsHidden(DocLine dl) =>
        (!dl.OnHiddenSlide || Has(SearchContentKind.HiddenSlides)) &&
        (!dl.InHiddenShape || Has(SearchContentKind.HiddenShapes));

    /// <summary>
    /// This is the image form of AllowsHidden. An image passes only if each of its hidden flags
    /// (sheet, slide, shape) has the corresponding kind in the scope, so an image with no hidden
    /// flags always passes.
    /// </summary>
    public bool AllowsHidden(ImageRef r) =>
        (!r.HiddenSheet || Has(SearchContentKind.HiddenSheets)) &&
        (!r.OnHiddenSlide || Has(SearchContentKind.HiddenSlides)) &&
        (!r.HiddenShape || Has(SearchContentKind.HiddenShapes));

    /// <summary>非表示画像を OCR しない場合、OCR キューに入る前に落とす。</summary>
    public System.Action<ImageRef> ImageFilter(System.Action<ImageRef> onImage) =>
        onImage is null ? null : r =>
        {
            // Images that fail AllowsHidden are dropped silently. A null onImage yields a null
            // filter instead of a wrapper.
            if (AllowsHidden(r)) onImage(r);
        };

    /// <summary>全種別を含む。</summary>
    public static readonly SearchScope All = new(
        SearchContentKinds.All.Aggregate(0UL, (acc, k) => acc | Bit(k)));

    /// <summary>既定（全種別）。</summary>
    public static readonly SearchScope Default = All;

    /// <summary>何も含まない（走査しても何もヒットしない）。検査・テスト用。</summary>
    public static readonly SearchScope None = new(0);

    /// <summary>
    /// Only the mask is compared. For example, calling With(k) and then Without(k) on a scope that
    /// lacked k gives a scope equal to the original.
    /// </summary>
    public bool Equals(SearchScope other) => other is not null && other._bits == _bits;
    public override bool Equals(object obj) => Equals(obj as SearchScope);
    public override int GetHashCode() => _bits.GetHashCode();
    /// <summary>
    /// Included kinds are listed in the order of SearchContentKinds.All, joined by commas with no
    /// spaces.
    /// </summary>
    public override string ToString()
        => string.Join(",", SearchContentKinds.All.Where(Has).Select(k => k.ToString()));
}
