/*
 * Implements IAuthPromptUi by running every show and close of the sign-in prompt window on the
 * owner form's UI thread through BeginInvoke. Begin creates a Session, queues its Show and returns
 * the session as the IDisposable the caller disposes when sign-in ends; Dispose queues Close. The
 * shared _current field holds the prompt window that is showing now, so a new session closes a
 * previous window before it opens its own. If the owner is disposed or has no window handle, Post
 * queues nothing, so neither Show nor Close runs for that session.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>Google OAuth ブラウザ表示中だけアプリ内に説明ウィンドウを被せる。</summary>
internal sealed class GoogleAuthPromptUi : IAuthPromptUi
{
    private sealed class Session : IDisposable
    {
        private readonly GoogleAuthPromptUi _ui;
        private readonly Action _cancelAuth;
        private readonly string? _accountEmail;
        private GoogleAuthPromptForm? _form;
        /// <summary>
        /// Set by Close on the UI thread, so a Show that runs after it opens no window.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// An int so Interlocked.Exchange can switch it atomically from any thread; only the first
        /// Dispose call queues Close.
        /// </summary>
        private int _disposed;

        public Session(GoogleAuthPromptUi ui, Action cancelAuth, string? accountEmail)
        {
            _ui = ui;
            _cancelAuth = cancelAuth;
            _accountEmail = accountEmail;
        }

        public void Show()
        {
            if (_closed || _ui._owner.IsDisposed)
            {
                return;
            }

            var previous = _ui._current;
            // A previous session's window still open is closed as the owner, so its cancel
            // callback is not fired by this replacement.
            if (previous is not null && !previous.IsDisposed)
            {
                previous.CloseByOwner();
                previous.Dispose();
            }

            _form = new GoogleAuthPromptForm(_cancelAuth, _accountEmail);
            _ui._current = _form;
            CenterOnOwner(_form, _ui._owner);
            _form.Show(_ui._owner);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Close touches the form, so it is queued onto the owner's UI thread instead of
            // running on the disposing thread.
            _ui.Post(Close);
        }

        private void Close()
        {
            _closed = true;
            var form = _form;
            _form = null;
            if (form is null)
            {
                return;
            }
            // Clears the shared slot only if it still holds this session's form; a later session
            // may already have replaced it.
            if (ReferenceEquals(_ui._current, form))
            {
                _ui._current = null;
            }
            if (form.IsDisposed)
            {
                return;
            }
            form.CloseByOwner();
            form.Dispose();
        }
    }

    private readonly Form _owner;
    private GoogleAuthPromptForm? _current;

    public GoogleAuthPromptUi(Form owner)
    {
        _owner = owner;
    }

    public IDisposable Begin(Action cancelAuth, string? accountEmail = null)
    {
        var session = new Session(this, cancelAuth, accountEmail);
        Post(session.Show);
        return session;
    }

    private bool Post(Action action)
    {
        // BeginInvoke needs a created handle, so the action is dropped and false is returned
        // instead of throwing.
        if (_owner.IsDisposed || !_owner.IsHandleCreated)
        {
            return false;
        }

        try
        {
            _owner.BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            AppLog.Debug("GoogleAuthPromptUi.Post", ex);
            return false;
        }
    }

    /// <summary>オーナーウィンドウ中央に置く（作業領域からははみ出さない）。</summary>
    private static void CenterOnOwner(Form form, Form owner)
    {
        var ob = owner.Bounds;
        var wa = Screen.FromControl(owner).WorkingArea;
        // Centers on the owner bounds: an owner at left 100 and width 800 with a 400-wide form
        // gives x = 300. Both coordinates are then clamped so the form stays inside the working
        // area of the owner's screen.
        var x = ob.Left + (ob.Width - form.Width) / 2;
        var y = ob.Top + (ob.Height - form.Height) / 2;
        x = Math.Max(wa.Left, Math.Min(x, wa.Right - form.Width));
        y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - form.Height));
        form.Location = new System.Drawing.Point(x, y);
    }
}
