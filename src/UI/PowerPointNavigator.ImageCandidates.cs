/*
 * Walks a COM shape collection recursively, flattening groups, and appends each non-group shape to
 * one list and a matching candidate (name, id, picture flag) to another. The two lists grow
 * together, so the same index in each refers to the same shape. OpenAtSlideLink runs
 * TryOpenAtSlideLink inside ComRelease.Run.
 */
using System;
using System.Collections.Generic;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// PowerPoint COM で開いているプレゼンを切り替え、指定スライドへジャンプする。
/// </summary>
internal static partial class PowerPointNavigator
{
    /// <summary>ComRelease.Run の中で TryOpenAtSlideLink を実行し、指定スライドのリンクへジャンプする。</summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtSlideLink(string filePath, int slideNumber, string url, bool notes)
        => ComRelease.Run(() => TryOpenAtSlideLink(filePath, slideNumber, url, notes));

    /// <summary>Picture 系の ShapeCandidate を走査して配列に追加する（presentation / slide 両方で使用）。</summary>
    private static void CollectImageCandidates(dynamic container, List<object> shapes, List<ImageShapeCandidate> candidates)
    {
        foreach (var shape in container)
        {
            // If reading Type fails, type stays 0, so the shape is not treated as a group and is
            // judged only by its fill.
            int type = 0;
            try { type = (int)shape.Type; }
            catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Type", ex); }

            // 6 = msoGroup
            if (type == 6)
            {
                // The group itself is never added, only its members; if GroupItems fails, that
                // group's members are skipped.
                try { CollectImageCandidates(shape.GroupItems, shapes, candidates); }
                catch (Exception ex) { AppLog.Debug("PowerPointNavigator/GroupItems", ex); }
                continue;
            }

            string shpName = string.Empty;
            int shpId = 0;
            // Name and Id fall back to empty and 0 when unreadable, so a candidate is still
            // recorded.
            try { shpName = (string)shape.Name ?? string.Empty; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Name", ex); }
            try { shpId = (int)shape.Id; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Id", ex); }

            // Adding to both lists here keeps their indices paired.
            shapes.Add(shape);
            candidates.Add(new ImageShapeCandidate(shpName, shpId, IsPictureShape(shape, type)));
        }
    }

    /// <summary>
    /// 画像シェイプの判別：Type が Picture/LinkedPicture はそのまま、Placeholder は
    /// ContainedType が Picture、それ以外（Group・TextBox 等）は Fill.Type == Picture を見る。
    /// </summary>
    private static bool IsPictureShape(dynamic shp, int type)
    {
        if (type == MsoLinkedPicture || type == MsoPicture) return true;
        // A failed ContainedType read falls through to the fill check rather than returning false.
        try { if (type == MsoPlaceholder && (int)shp.PlaceholderFormat.ContainedType == MsoPicture) return true; }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator/ContainedType", ex); }
        // 6 = msoFillPicture
        try { return (int)shp.Fill.Type == 6; }
        catch (Exception ex) { AppLog.Debug("PowerPointNavigator/FillType", ex); return false; }
    }
}
