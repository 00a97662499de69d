/*
 * Lets input bindings match a mouse wheel turn by direction, as the static Ctrl+wheel up and down
 * gestures do. Matches first lets the base gesture check the wheel action and modifier keys. It
 * then compares the sign of the wheel delta with Direction.
 */
using System.Windows.Input;

namespace DicomEditor.Views.Utility;

public class MouseWheelGesture : MouseGesture
{
    public MouseWheelGesture() : base(MouseAction.WheelClick)
    {
    }

    public MouseWheelGesture(ModifierKeys modifierKeys) : base(MouseAction.WheelClick, modifierKeys)
    {
    }

    public WheelDirection Direction { get; set; }

    public static MouseWheelGesture CtrlUp => new(ModifierKeys.Control) { Direction = WheelDirection.Up };

    public static MouseWheelGesture CtrlDown => new(ModifierKeys.Control) { Direction = WheelDirection.Down };

    public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
    {
        if (!base.Matches(targetElement, inputEventArgs))
        {
            return false;
        }

        if (inputEventArgs is not MouseWheelEventArgs wheelEventArgs)
        {
            return false;
        }

        // A Delta of 120 matches Up, -120 matches Down, and None matches only a zero delta.
        return Direction switch
        {
            WheelDirection.None => wheelEventArgs is { Delta: 0 },
            WheelDirection.Up => wheelEventArgs is { Delta: > 0 },
            WheelDirection.Down => wheelEventArgs is { Delta: < 0 },
            _ => false
        };
    }
}
