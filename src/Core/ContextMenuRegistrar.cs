/*
 * Adds, removes and reads the per-user shell verbs that launch the program from the Explorer
 * context menu for files, folders and folder backgrounds. Non-Store builds write the three HKCU
 * keys built by BuildEntries. Store builds pass the work to StoreContextMenuState instead. At
 * startup the registry, or the Store state, is taken as the source of truth: it is copied into
 * AppSettings and then rewritten in the current format. The listed registry exception types are
 * logged and turned into false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace Sylavo.Core;

/// <summary>
/// 右クリックメニュー。COM シェル拡張は設置せず、HKCU のシェル verb だけを登録する
/// （HKCU だけを触る = UAC の昇格不要・他ユーザーの設定に触れない）。
/// Store 版は HKCU を触らず、状態正本（StoreContextMenuState）に委ねる。
/// </summary>
public static class ContextMenuRegistrar
{
    private const string CommandSubKey = "command";
    private const string IconValueName = "Icon";
    // この値があると Shift+右クリックでしか出ない
    private const string ExtendedValueName = "Extended";

    /// <summary>
    /// All three key paths end in this name. Unregister deletes only these paths, so keys under any
    /// other name are left alone.
    /// </summary>
    public static string VerbName => "Crimdio.Search";

    // ファイル・フォルダの右クリックは %1、フォルダ背景の右クリックは %V
    private const string FileArgument = "%1";
    /// <summary>
    /// %V gives the shell the folder whose background was clicked, and %1 gives the clicked item.
    /// </summary>
    private const string BackgroundArgument = "%V";

    /// <summary>
    /// A new list is built on each access. The Background flag decides which argument BuildCommand
    /// puts in.
    /// </summary>
    public static IReadOnlyList<(string KeyPath, bool Background)> VerbKeyPaths =>
    [
        (@"Software\Classes\*\shell\" + VerbName, false),                  // ファイル右クリック
        (@"Software\Classes\Directory\shell\" + VerbName, false),          // フォルダ右クリック
        (@"Software\Classes\Directory\Background\shell\" + VerbName, true) // フォルダ背景の右クリック
    ];

    // シェルに渡すコマンド書式（利用者への表示テキストではない）
    public static string BuildCommand(string exePath, bool forBackground)
        => $"\"{exePath}\" \"{(forBackground ? BackgroundArgument : FileArgument)}\"";

    /// <summary>
    /// ",0" picks the first icon resource in the executable. For example, "app.exe" gives
    /// "\"app.exe\",0".
    /// </summary>
    public static string BuildIcon(string exePath) => $"\"{exePath}\",0";

    /// <summary>登録に使う実行ファイルのパス。Store 版はアプリ実行エイリアス（WindowsApps）を指す</summary>
    public static string CommandExePath(bool storePackaged, string processPath, string localAppData)
        => storePackaged
            ? Path.Combine(localAppData, "Microsoft", "WindowsApps", "Crimdio.exe")
            : processPath;

    /// <summary>現在のプロセスから登録に使う実行ファイルを求める（取れなければ null）</summary>
    public static string? CurrentCommandExe(bool storePackaged)
    {
        // The program's own exe: under Mono the process is the runtime, not Crimdio.exe.
        var processPath = typeof(ContextMenuRegistrar).Assembly.Location;
        // The Store path ignores processPath, so only a non-Store build returns null when Location
        // is empty.
        if (!storePackaged && string.IsNullOrEmpty(processPath)) return null;
        return CommandExePath(
            storePackaged,
            processPath ?? "",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    /// <summary>表面ごと（ファイル / フォルダ / フォルダ背景）の verb を組み立てる</summary>
    public static IReadOnlyList<VerbEntry> BuildEntries(
        ContextMenuSettings settings,
        string displayName,
        string commandExe,
        string? iconExe = null)
        => [.. VerbKeyPaths.Select(k => new VerbEntry(
            k.KeyPath,
            displayName,
            BuildIcon(iconExe ?? commandExe),
            settings.ShiftOnly,
            BuildCommand(commandExe, k.Background)))];

    /// <summary>
    /// Keys are written one after another. If an exception stops the loop partway, the keys already
    /// written stay in place and false is returned.
    /// </summary>
    public static bool Register(ContextMenuSettings settings, string displayName, string commandExe)
    {
        try
        {
            // The icon comes from the program's own exe, while the command may point to a different
            // executable, such as the Store alias.
            foreach (var entry in BuildEntries(settings, displayName, commandExe, typeof(ContextMenuRegistrar).Assembly.Location))
            {
                // CreateSubKey opens the key if it exists or creates it, and opens it writable.
                using var key = Registry.CurrentUser.CreateSubKey(entry.KeyPath, true);
                // The key's default value is the text shown in the menu.
                key.SetValue("", entry.DisplayName, RegistryValueKind.String);
                key.SetValue(IconValueName, entry.Icon, RegistryValueKind.String);
                // Deleting with false does not throw when the value is absent, so switching
                // Shift-only off works even if it was never on.
                if (entry.Extended)
                    key.SetValue(ExtendedValueName, "", RegistryValueKind.String);
                else
                    key.DeleteValue(ExtendedValueName, false);
                using var command = key.CreateSubKey(CommandSubKey, true);
                // The default value of the command subkey is the command line the shell runs, for
                // example "\"app.exe\" \"%1\"".
                command.SetValue("", entry.Command, RegistryValueKind.String);
            }
            AppLog.Info("ContextMenuRegistrar.Register", $"右クリックメニューを登録しました（Shift のみ: {settings.ShiftOnly}）");
            return true;
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            AppLog.Warn("ContextMenuRegistrar.Register", ex);
            return false;
        }
    }

    /// <summary>
    /// Each key is tried even after an earlier one fails, so the others still get removed. ok is
    /// true only if all three deletions succeeded. Passing false makes keys that are already
    /// missing count as success.
    /// </summary>
    public static bool Unregister()
    {
        var ok = true;
        foreach (var (keyPath, _) in VerbKeyPaths)
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
            catch (Exception ex) when (IsRegistryFailure(ex))
            {
                AppLog.Warn("ContextMenuRegistrar.Unregister", ex);
                ok = false;
            }
        }
        if (ok)
            AppLog.Info("ContextMenuRegistrar.Unregister", "右クリックメニューを解除しました");
        return ok;
    }

    /// <summary>いずれかの verb キーが HKCU にあるか</summary>
    public static bool IsRegistered()
    {
        // Returns true as soon as any one of the three keys exists, so a partial registration
        // still counts as registered.
        try
        {
            foreach (var (keyPath, _) in VerbKeyPaths)
            {
                using var key = Registry.CurrentUser.OpenSubKey(keyPath, false);
                if (key != null) return true;
            }
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            AppLog.Warn("ContextMenuRegistrar.IsRegistered", ex);
        }
        return false;
    }

    /// <summary>最初に見つかった verb キーの Extended 値の有無（キーが無ければ null）</summary>
    private static bool? ReadShiftOnly()
    {
        try
        {
            foreach (var (keyPath, _) in VerbKeyPaths)
            {
                using var key = Registry.CurrentUser.OpenSubKey(keyPath, false);
                // Only the first existing key in VerbKeyPaths order is read. The other keys may
                // differ.
                if (key != null) return key.GetValue(ExtendedValueName) != null;
            }
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            AppLog.Warn("ContextMenuRegistrar.ReadShiftOnly", ex);
        }
        return null;
    }

    /// <summary>登録済みなら現行書式で登録し直す</summary>
    public static bool RefreshIfRegistered(ContextMenuSettings settings, string displayName, string commandExe)
        => IsRegistered() && Register(settings, displayName, commandExe);

    /// <summary>
    /// 起動時にレジストリの状態を正本として設定へ反映し、登録済みなら現行書式で登録し直す
    /// </summary>
    public static void SyncAtStartup(AppSettings appSettings, string displayName, string? commandExe)
    {
        // The registry wins over the saved settings. If the keys exist but the Extended value
        // cannot be read, the saved Shift-only flag is kept.
        var registered = IsRegistered();
        var shiftOnly = registered
            ? ReadShiftOnly() ?? appSettings.ContextMenuShiftOnly
            : appSettings.ContextMenuShiftOnly;
        // AppSettings.Update is called only when a value actually changes.
        if (appSettings.ContextMenuEnabled != registered || appSettings.ContextMenuShiftOnly != shiftOnly)
        {
            appSettings.Update(s =>
            {
                s.ContextMenuEnabled = registered;
                s.ContextMenuShiftOnly = shiftOnly;
            });
        }
        // Re-registering points the verbs at the current executable and format. With no executable
        // path, only the settings are synced.
        if (registered && commandExe != null)
            Register(new ContextMenuSettings(shiftOnly), displayName, commandExe);
    }

    // Store 版は HKCU を触らないので Shift のみの指定は扱えない
    public static bool ShiftOnlySupported(bool storePackaged) => !storePackaged;

    /// <summary>右クリックメニューが今有効かを返す。Store 版は状態正本を読む</summary>
    public static bool IsEnabled(bool storePackaged)
        => storePackaged ? StoreContextMenuState.IsEnabled() : IsRegistered();

    /// <summary>右クリックメニュー設定を適用する。Store 版は状態正本の書き換えに委ねる</summary>
    public static bool Apply(bool storePackaged, bool enabled, ContextMenuSettings settings, string displayName)
    {
        if (storePackaged)
            return StoreContextMenuState.Write(enabled, displayName);
        // Turning the menu off removes the keys. Turning it on needs a usable executable path;
        // without one it returns false.
        if (!enabled)
            return Unregister();
        var exe = CurrentCommandExe(false);
        return exe != null && Register(settings, displayName, exe);
    }

    /// <summary>登録済みの verb を現行書式で書き直す。Store 版は有効なら状態正本を書き直す</summary>
    public static void Refresh(bool storePackaged, ContextMenuSettings settings, string displayName)
    {
        if (storePackaged)
        {
            // The Store state is rewritten only when it is already enabled, so a refresh never
            // turns the menu on.
            if (StoreContextMenuState.IsEnabled())
                StoreContextMenuState.Write(true, displayName);
            return;
        }
        // Failures are only logged by the methods it calls, because Refresh returns nothing.
        var exe = CurrentCommandExe(false);
        if (exe != null)
            RefreshIfRegistered(settings, displayName, exe);
    }

    /// <summary>
    /// 起動時の状態同期。Store 版は状態正本を設定へ反映し、有効なら状態正本を書き直す
    /// </summary>
    public static void SyncAtStartup(bool storePackaged, AppSettings appSettings, string displayName)
    {
        if (!storePackaged)
        {
            SyncAtStartup(appSettings, displayName, CurrentCommandExe(false));
            return;
        }
        // On Store builds only the enabled flag is synced. Shift-only is not supported there, so
        // ContextMenuShiftOnly is left unchanged.
        var enabled = StoreContextMenuState.IsEnabled();
        if (appSettings.ContextMenuEnabled != enabled)
            appSettings.Update(s => { s.ContextMenuEnabled = enabled; });
        if (enabled)
            StoreContextMenuState.Write(true, displayName);
    }

    /// <summary>
    /// Exceptions of any other type are not caught by these filters and reach the caller.
    /// </summary>
    private static bool IsRegistryFailure(Exception ex)
        => ex is UnauthorizedAccessException
            or SecurityException
            or IOException
            or ArgumentException
            or ObjectDisposedException;

    /// <summary>
    /// Extended carries ContextMenuSettings.ShiftOnly.
    /// </summary>
    public sealed record VerbEntry(string KeyPath, string DisplayName, string Icon, bool Extended, string Command);
}
