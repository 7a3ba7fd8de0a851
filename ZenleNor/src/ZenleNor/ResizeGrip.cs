/*
 * A grid that shows a resize cursor while the pointer is over it; the shape comes from
 * `SetResizeCursor`.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace ZenleNor;

public sealed class ResizeGrip : Grid
{
    private InputSystemCursor? _resizeCursor;

    public ResizeGrip()
    {
        PointerEntered += (_, _) => ProtectedCursor = _resizeCursor;
        PointerExited += (_, _) => ProtectedCursor = null;
    }

    public void SetResizeCursor(InputSystemCursorShape shape)
    {
        // Setting the cursor right away updates it even if the pointer is already inside.
        _resizeCursor = InputSystemCursor.Create(shape);
        ProtectedCursor = _resizeCursor;
    }
}
