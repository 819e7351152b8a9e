/*
 * Tracks which editor window frame is active in Visual Studio and, on request, maps that frame to
 * a Roslyn DocumentId. Initialization records the frame that is already active, then selection
 * events report each new active document frame. A frame gets a FrameListener the first time it
 * becomes active, and the listener is kept in an immutable list of visible frames. Each listener
 * subscribes to its frame's notifications, drops itself from the list when the frame is hidden or
 * closed, and adds itself back when the frame is shown again. GetActiveDocument finds the listener
 * for the active frame and resolves its text buffer to a document in the given workspace.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Metalama
{
    [OwnExport]
    internal class ActiveDocumentTracker : AsyncInitializedObject, IVsSelectionEvents
    {
        /// <summary>
        /// Wraps one window frame, holding its notification subscription cookie and a lazily
        /// fetched text buffer.
        /// </summary>
        [ThreadAffine]
        private class FrameListener : IVsWindowFrameNotify, IVsWindowFrameNotify2
        {
            private readonly ActiveDocumentTracker _documentTracker;
            private readonly uint _frameEventsCookie;
            private ITextBuffer? _textBuffer;

            public IVsWindowFrame Frame { get; }

            public FrameListener(ActiveDocumentTracker service, IVsWindowFrame frame)
            {
                _documentTracker = service;
                Frame = frame;
                ((IVsWindowFrame2)frame).Advise(this, out var cookie);
                // The cookie is kept so Disconnect can unsubscribe; a zero cookie makes Disconnect
                // skip Unadvise.
                _frameEventsCookie = cookie;
            }

            private ITextBuffer? GetTextBuffer()
            {
                // Once a buffer is found it is cached, but while none has been found the lookup is
                // retried on every call, for example when the frame's doc data is not an
                // IVsTextBuffer.
                if (_textBuffer == null
                    && ErrorHandler.Succeeded(Frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out var docData))
                    && docData is IVsTextBuffer lines)
                {
                    _textBuffer = _documentTracker.EditorAdaptersFactoryService.GetDocumentBuffer(lines);
                }

                return _textBuffer;
            }

            public DocumentId? GetDocumentId(Workspace workspace)
            {
                var buffer = GetTextBuffer();
                if (buffer == null)
                    return null;

                var textContainer = buffer.AsTextContainer();

                // Returns null when the buffer is not part of this workspace, so callers get null
                // for non-workspace files as well as for frames without a text buffer.
                return workspace.GetDocumentIdInCurrentContext(textContainer);
            }

            int IVsWindowFrameNotify.OnDockableChange(int fDockable) => VSConstants.S_OK;

            int IVsWindowFrameNotify.OnMove() => VSConstants.S_OK;

            int IVsWindowFrameNotify.OnShow(int fShow)
            {
                switch ((__FRAMESHOW)fShow)
                {
                    case __FRAMESHOW.FRAMESHOW_WinClosed:
                        return Disconnect();
                    case __FRAMESHOW.FRAMESHOW_Hidden:
                    case __FRAMESHOW.FRAMESHOW_TabDeactivated:
                        Hide();
                        break;
                    case __FRAMESHOW.FRAMESHOW_WinShown:
                    case __FRAMESHOW.FRAMESHOW_TabActivated:
                    // Value 12 is handled the same as a shown or activated tab.
                    case (__FRAMESHOW)12:
                        ShowAgain();
                        break;
                    case __FRAMESHOW.FRAMESHOW_WinRestored:
                        break;
                    case __FRAMESHOW.FRAMESHOW_WinMinimized:
                        break;
                    case __FRAMESHOW.FRAMESHOW_WinMaximized:
                        break;
                }

                return VSConstants.S_OK;
            }

            int IVsWindowFrameNotify.OnSize() => VSConstants.S_OK;

            int IVsWindowFrameNotify2.OnClose(ref uint pgrfSaveOptions) => Disconnect();

            /// <summary>
            /// The listener leaves the tracker's list first, so the frame is untracked even if
            /// Unadvise then returns a failure code.
            /// </summary>
            private int Disconnect()
            {
                _documentTracker.RemoveFrame(this);

                return _frameEventsCookie == 0
                    ? 0
                    : ((IVsWindowFrame2)Frame).Unadvise(_frameEventsCookie);
            }

            private void Hide()
            {
                // Only the list entry is removed; the subscription stays, so a later show
                // notification can still reach ShowAgain.
                _documentTracker.RemoveFrame(this);
            }

            private void ShowAgain()
            {
                // The factory returns this existing listener rather than a new one, so showing the
                // frame again does not construct a second listener or subscribe to the frame a
                // second time.
                _documentTracker.TrackNewActiveWindowFrame(
                    Frame,
                    () => this);
            }
        }

        [Import]
        private IVsEditorAdaptersFactoryService? EditorAdaptersFactoryService {get;set;}
        [ImportService( typeof(SVsShellMonitorSelection) )]
        private IVsMonitorSelection? VsMonitorSelection {get;set;}

        /// <summary>
        /// Frames that are currently shown, with at most one listener per frame because entries are
        /// added only when no listener has the same frame; the list is replaced on each change,
        /// never modified in place.
        /// </summary>
        private ImmutableList<FrameListener> _visibleFrames = ImmutableList<FrameListener>.Empty;
        /// <summary>
        /// Set by each activation and cleared when its listener is hidden or closed, so it can be
        /// null while other frames stay visible.
        /// </summary>
        private IVsWindowFrame? _activeFrame;

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // The selection service calls below must run on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            if (ErrorHandler.Succeeded(VsMonitorSelection.GetCurrentElementValue(
                    (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame,
                    out var selectionValue)))
            {
                if (selectionValue is IVsWindowFrame mainFrame)
                {
                    // Seeding with the frame that is already active covers the case where no
                    // element value change arrives until the user switches windows.
                    TrackNewActiveWindowFrame(mainFrame);
                }
            }

            VsMonitorSelection.AdviseSelectionEvents(this, out _);
        }

        public DocumentId? GetActiveDocument( Workspace workspace)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetActiveDocument));

            // Fields are copied to locals so the search works on one consistent snapshot of the
            // list.
            var frame = _activeFrame;
            var frames = _visibleFrames;

            // For example, after the active tab is deactivated, Hide clears the active frame and
            // this returns null until another frame is activated.
            if (frame == null || frames.IsEmpty)
                return null;

            foreach (var f in frames)
            {
                if (f.Frame == frame)
                {
                    return f.GetDocumentId(workspace);
                }
            }

            return null;
        }

        private void TrackNewActiveWindowFrame(IVsWindowFrame frame)
        {
            TrackNewActiveWindowFrame(
                frame,
                () => new FrameListener(this, frame));
        }

        private void TrackNewActiveWindowFrame(
            IVsWindowFrame frame,
            Func<FrameListener> getFrameListener)
        {
            _activeFrame = frame;

            // The listener factory runs only when the frame is not yet listed, so the constructor,
            // and with it the frame subscription, is skipped for frames already tracked.
            if (!_visibleFrames.Any(f => f.Frame == frame))
            {
                _visibleFrames = _visibleFrames.Add(getFrameListener());
            }
        }

        private void RemoveFrame(FrameListener frame)
        {
            // Clearing the active frame here keeps GetActiveDocument from matching a frame that is
            // no longer visible.
            if (frame.Frame == _activeFrame)
            {
                _activeFrame = default;
            }

            _visibleFrames = _visibleFrames.Remove(frame);
        }

        int IVsSelectionEvents.OnSelectionChanged(
            IVsHierarchy pHierOld,
            uint itemidOld,
            IVsMultiItemSelect oldSelection,
            ISelectionContainer oldSelectionContainer,
            IVsHierarchy pHierNew,
            uint itemidNew,
            IVsMultiItemSelect newSelection,
            ISelectionContainer newSelectionContainer)
        {
            // Selection changes are not handled; only element value changes update the tracked
            // frame.
            return VSConstants.E_NOTIMPL;
        }

        int IVsSelectionEvents.OnElementValueChanged(
            uint elementid,
            object varValueOld,
            object varValueNew)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(IVsSelectionEvents.OnElementValueChanged));

            // Keep track of active window frame.
            if (elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame)
            {
                // Other element types, and a null new value, leave the current active frame
                // unchanged.
                if (varValueNew is IVsWindowFrame newFrame)
                {
                    TrackNewActiveWindowFrame(newFrame);
                }
            }

            return VSConstants.S_OK;
        }

        int IVsSelectionEvents.OnCmdUIContextChanged(
            uint dwCmdUICookie,
            int fActive)
        {
            return VSConstants.E_NOTIMPL;
        }
    }
}
