using Sylavo.Core.Models;

namespace Sylavo.Core.Ocr;

/// <summary>「どこの画像か」の参照情報。</summary>
public sealed record ImageRef(
    string FilePath,
    ImageRefKind Kind,
    int PageIndex = 0,
    int PageCount = 1,
    string? EntryName = null,
    uint Crc32 = 0,
    long Length = -1)
{
    // ── 配置情報 ──

    /// <summary>シート名。未設定なら null。</summary>
    public string? SheetName { get; init; }

    /// <summary>アンカーセル。未設定なら空文字列。</summary>
    public string AnchorCell { get; init; } = string.Empty;

    /// <summary>図形名。未設定なら空文字列。</summary>
    public string ShapeName { get; init; } = string.Empty;

    /// <summary>図形 id。未設定なら 0。</summary>
    public int ShapeId { get; init; }

    /// <summary>画像番号。未設定なら 0。</summary>
    public int ImageNo { get; init; }

    // ── 非表示フラグ ──

    /// <summary>非表示シート上の画像なら true。</summary>
    public bool HiddenSheet { get; init; }

    /// <summary>非表示扱いの図形内の画像なら true。</summary>
    public bool HiddenShape { get; init; }

    /// <summary>隠しスライド上の画像なら true。</summary>
    public bool OnHiddenSlide { get; init; }

    // ── 文書順序キー ──

    /// <summary>文書順序の単位。null なら AnchorUnit が PageCount と Kind から算出する。</summary>
    public DocAnchorUnit? DocUnit { get; init; }

    /// <summary>DocUnit が指定されているときの文書順序。</summary>
    public int DocOrder { get; init; }

    /// <summary>文書パーツ種別。</summary>
    public DocPartKind Part { get; init; }

    /// <summary>同一位置に複数ある場合の順序用の添え字。それ以外は 0。</summary>
    public int ObjectIndex { get; init; }

    /// <summary>スキャン時点の FilePath のファイル長。</summary>
    public long FileLengthAtScan { get; init; }

    /// <summary>スキャン時点の FilePath の最終更新時刻（UTC）。</summary>
    public DateTime FileWriteUtcAtScan { get; init; }

    // ── Order が [Obsolete] なので算出用に一本化 ──

    public DocAnchorUnit AnchorUnit =>
        DocUnit ?? (PageCount > 1 || Kind is ImageRefKind.PdfPage or ImageRefKind.XlsxRenderedSheet
            ? DocAnchorUnit.Page
            : DocAnchorUnit.None);

    /// <summary>
    /// Order is 1-based for page units. With DocUnit null, a PDF page at PageIndex 2 gets
    /// AnchorUnit Page0 and Order 3. A single-page entry of another kind gets None and Order 0. An
    /// explicit DocUnit other than None returns DocOrder unchanged. An explicit DocUnit of None
    /// also yields 0, because AnchorUnit then returns that None instead of deriving one. Values
    /// from different units share no scale, so a 3 from DocOrder and a 3 from a page mean different
    /// things. Check AnchorUnit before comparing two Order values.
    /// </summary>
    [Obsolete("AnchorUnit で単位を確認して使う。比較に使わない")]
    public int Order => DocUnit is not null && DocUnit != DocAnchorUnit.None ? DocOrder : (AnchorUnit == DocAnchorUnit.None ? 0 : PageIndex + 1);

    // ── 重複除去キー ──

    /// <summary>ZIP エントリは FilePath・CRC32・長さで、それ以外は FilePath・PageIndex・ObjectIndex で重複を判定する。</summary>
    public (string fp, ImageRefKind k, uint crc, long len, int page, int obj) DedupKey =>
        Kind switch
        {
            ImageRefKind.ZipEntry => (FilePath, Kind, Crc32, Length, 0, 0),
            _ => (FilePath, Kind, 0u, -1L, PageIndex, ObjectIndex)
        };
}
