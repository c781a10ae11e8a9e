/*
 * Turns a Slider into a round knob that draws itself. The empty template hides the standard track
 * and thumb. OnRender paints a dial whose marker angle follows Value and is redrawn whenever the
 * value, enabled state or focus changes. Vertical mouse drags, the mouse wheel, and the arrow,
 * page, Home and End keys all set Value within Minimum and Maximum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrineRo.Desktop;

/// <summary>
/// Rotary volume control.
/// Drag vertically, or focus it and use Up/Down/Page Up/Page Down/Home/End or the
/// mouse wheel, to set a value between the minimum and the maximum.
/// </summary>
public sealed class VolumeKnob : Slider
{
    private Point start;
    private double startValue;

    public VolumeKnob()
    {
        Template = new ControlTemplate(typeof(Slider));
        Focusable = true;
        Cursor = Cursors.Hand;
        ValueChanged += (_, _) => InvalidateVisual();
        IsEnabledChanged += (_, _) => InvalidateVisual();
        GotKeyboardFocus += (_, _) => InvalidateVisual();
        LostKeyboardFocus += (_, _) => InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The transparent fill makes the whole square hit-testable, so clicks in the corners
        // outside the circle still start a drag.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var marker = !IsEnabled ? Brushes.Gray : Value > 100 ? Brushes.DarkOrange : Brushes.RoyalBlue;
        dc.DrawEllipse(Brushes.White, new Pen(IsKeyboardFocusWithin ? Brushes.Navy : Brushes.LightSteelBlue, 2), center, radius, radius);
        // The marker sweeps 270 degrees over a fixed 0 to 200 scale, with screen y pointing down.
        // At 0 it points lower left (-225 degrees), at 100 straight up (-90), and at 200 lower
        // right (45). Above 100 the marker turns orange.
        var angle = (-225 + Value / 200 * 270) * Math.PI / 180;
        var p = new Point(center.X + Math.Cos(angle) * (radius - 3), center.Y + Math.Sin(angle) * (radius - 3));
        var inner = new Point(center.X + Math.Cos(angle) * (radius - 11), center.Y + Math.Sin(angle) * (radius - 11));
        dc.DrawLine(new Pen(marker, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, inner, p);
        dc.DrawEllipse(marker, null, center, 3, 3);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        start = e.GetPosition(this);
        startValue = Value;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured)
        {
            // Value follows the total distance moved from the press point, one unit per
            // device-independent pixel upward, rounded to a whole number. For example, pressing at
            // y 50 with Value 80 and moving to y 30 gives 100.
            Value = Math.Round(Math.Clamp(startValue + (start.Y - e.GetPosition(this).Y), Minimum, Maximum));
            e.Handled = true;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!IsKeyboardFocusWithin) return;
        // Moves by one SmallChange per wheel event, whatever the event's size, and only while the
        // knob has keyboard focus.
        Value = Math.Clamp(Value + Math.Sign(e.Delta) * SmallChange, Minimum, Maximum);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        double? next = e.Key switch
        {
            Key.Up or Key.Right or Key.Add => Value + SmallChange,
            Key.Down or Key.Left or Key.Subtract => Value - SmallChange,
            Key.PageUp => Value + LargeChange,
            Key.PageDown => Value - LargeChange,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => null
        };
        // Keys not mapped above are left to the base Slider.
        if (next is not { } n) { base.OnKeyDown(e); return; }
        Value = Math.Clamp(n, Minimum, Maximum);
        e.Handled = true;
    }
}
