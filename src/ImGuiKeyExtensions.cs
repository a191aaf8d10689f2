/*
 * Converts key identifiers between ImGui.NET's ImGuiKey, WinForms Keys and WPF Key. The WinForms
 * class does the real mapping in both directions. Runs of keys with consecutive values (letters,
 * top-row digits, F1–F12, keypad digits) are translated by offset arithmetic, and every other key
 * goes through an explicit switch table. The WPF class has no table of its own: it passes through
 * Win32 virtual-key codes with KeyInterop and then reuses the WinForms mapping.
 */
using ImGuiNET;
using System.Windows.Input;
using System.Windows.Forms;

namespace LorraLia.ImGuiSdk
{
    public static class ImGuiKeyExtensionsWinForms
    {
        /// <summary>
        /// Any key that falls outside the four ranges and has no entry in the switch yields
        /// Keys.None.
        /// </summary>
        public static Keys ToWinFormsKeys(this ImGuiKey imGuiKey)
        {
            // Each range test relies on both enums keeping that run of keys in consecutive values,
            // so the offset from the first key is the same on both sides. For example, ImGuiKey.F5
            // is F1 + 4, which gives Keys.F1 + 4, that is Keys.F5.
            if (imGuiKey >= ImGuiKey.F1 && imGuiKey <= ImGuiKey.F12)
            {
                return Keys.F1 + (imGuiKey - ImGuiKey.F1);
            }

            // Keypad digits become NumPad0..NumPad9, never the top-row digits handled further
            // down.
            if (imGuiKey >= ImGuiKey.Keypad0 && imGuiKey <= ImGuiKey.Keypad9)
            {
                return Keys.NumPad0 + (imGuiKey - ImGuiKey.Keypad0);
            }

            if (imGuiKey >= ImGuiKey.A && imGuiKey <= ImGuiKey.Z)
            {
                return Keys.A + (imGuiKey - ImGuiKey.A);
            }

            if (imGuiKey >= ImGuiKey._0 && imGuiKey <= ImGuiKey._9)
            {
                return Keys.D0 + (imGuiKey - ImGuiKey._0);
            }

            // Left and right modifier keys map to the side-specific Keys values, while the
            // ImGuiMod_ entries map to the generic ControlKey, ShiftKey and Menu (Alt).
            // KeypadEnter shares Keys.Enter with Enter, so converting it back with ToImGuiKey
            // yields ImGuiKey.Enter, not KeypadEnter.
            return imGuiKey switch
            {
                ImGuiKey.Tab => Keys.Tab,
                ImGuiKey.LeftArrow => Keys.Left,
                ImGuiKey.RightArrow => Keys.Right,
                ImGuiKey.UpArrow => Keys.Up,
                ImGuiKey.DownArrow => Keys.Down,
                ImGuiKey.PageUp => Keys.PageUp,
                ImGuiKey.PageDown => Keys.PageDown,
                ImGuiKey.Home => Keys.Home,
                ImGuiKey.End => Keys.End,
                ImGuiKey.Insert => Keys.Insert,
                ImGuiKey.Delete => Keys.Delete,
                ImGuiKey.Backspace => Keys.Back,
                ImGuiKey.Space => Keys.Space,
                ImGuiKey.Enter => Keys.Enter,
                ImGuiKey.Escape => Keys.Escape,
                ImGuiKey.LeftCtrl => Keys.LControlKey,
                ImGuiKey.LeftShift => Keys.LShiftKey,
                ImGuiKey.LeftAlt => Keys.LMenu,
                ImGuiKey.LeftSuper => Keys.LWin,
                ImGuiKey.RightCtrl => Keys.RControlKey,
                ImGuiKey.RightShift => Keys.RShiftKey,
                ImGuiKey.RightAlt => Keys.RMenu,
                ImGuiKey.RightSuper => Keys.RWin,
                ImGuiKey.Menu => Keys.Apps,
                ImGuiKey.Apostrophe => Keys.OemQuotes,
                ImGuiKey.Comma => Keys.Oemcomma,
                ImGuiKey.Minus => Keys.OemMinus,
                ImGuiKey.Period => Keys.OemPeriod,
                ImGuiKey.Slash => Keys.OemQuestion,
                ImGuiKey.Semicolon => Keys.OemSemicolon,
                ImGuiKey.Equal => Keys.Oemplus,
                ImGuiKey.LeftBracket => Keys.OemOpenBrackets,
                ImGuiKey.Backslash => Keys.OemPipe,
                ImGuiKey.RightBracket => Keys.OemCloseBrackets,
                ImGuiKey.GraveAccent => Keys.Oemtilde,
                ImGuiKey.CapsLock => Keys.CapsLock,
                ImGuiKey.ScrollLock => Keys.Scroll,
                ImGuiKey.NumLock => Keys.NumLock,
                ImGuiKey.PrintScreen => Keys.PrintScreen,
                ImGuiKey.Pause => Keys.Pause,
                ImGuiKey.KeypadDecimal => Keys.Decimal,
                ImGuiKey.KeypadDivide => Keys.Divide,
                ImGuiKey.KeypadMultiply => Keys.Multiply,
                ImGuiKey.KeypadSubtract => Keys.Subtract,
                ImGuiKey.KeypadAdd => Keys.Add,
                ImGuiKey.KeypadEnter => Keys.Enter,
                ImGuiKey.ImGuiMod_Ctrl => Keys.ControlKey,
                ImGuiKey.ImGuiMod_Shift => Keys.ShiftKey,
                ImGuiKey.ImGuiMod_Alt => Keys.Menu,
                _ => Keys.None
            };
        }

        /// <summary>
        /// Modifier flags combined into the value are ignored, and a key with no range or table
        /// entry gives ImGuiKey.None.
        /// </summary>
        public static ImGuiKey ToImGuiKey(this Keys keys)
        {
            // Masking with Keys.KeyCode drops the Shift, Control and Alt flag bits, so
            // Keys.Control | Keys.S becomes Keys.S (83) and maps to ImGuiKey.S. Without the mask,
            // any combined value would miss every range and table entry.
            var winFormsKey = (int)(keys & Keys.KeyCode);

            // This is the same offset arithmetic as ToWinFormsKeys, run in reverse. The four
            // WinForms ranges do not overlap, so the order of the tests does not change the
            // result.
            if (winFormsKey >= ((int) Keys.A) && winFormsKey  <= ((int) Keys.Z))
            {
                return ImGuiKey.A + (winFormsKey - ((int) Keys.A));
            }

            if (winFormsKey >= ((int) Keys.D0) && winFormsKey  <= ((int) Keys.D9))
            {
                return ImGuiKey._0 + (winFormsKey - ((int) Keys.D0));
            }

            if (winFormsKey >= ((int) Keys.F1) && winFormsKey  <= ((int) Keys.F12))
            {
                return ImGuiKey.F1 + (winFormsKey - ((int) Keys.F1));
            }

            if (winFormsKey >= ((int) Keys.NumPad0) && winFormsKey  <= ((int) Keys.NumPad9))
            {
                return ImGuiKey.Keypad0 + (winFormsKey - ((int) Keys.NumPad0));
            }

            // Comparing ints lets the switch use constant patterns on the masked code. The generic
            // ControlKey, ShiftKey and Menu codes map to the ImGuiMod_ entries, while the
            // side-specific codes map to LeftCtrl, RightShift and the like.
            return winFormsKey switch
            {
                (int) Keys.Tab => ImGuiKey.Tab,
                (int) Keys.Left => ImGuiKey.LeftArrow,
                (int) Keys.Right => ImGuiKey.RightArrow,
                (int) Keys.Up => ImGuiKey.UpArrow,
                (int) Keys.Down => ImGuiKey.DownArrow,
                (int) Keys.PageUp => ImGuiKey.PageUp,
                (int) Keys.PageDown => ImGuiKey.PageDown,
                (int) Keys.Home => ImGuiKey.Home,
                (int) Keys.End => ImGuiKey.End,
                (int) Keys.Insert => ImGuiKey.Insert,
                (int) Keys.Delete => ImGuiKey.Delete,
                (int) Keys.Back => ImGuiKey.Backspace,
                (int) Keys.Space => ImGuiKey.Space,
                (int) Keys.Enter => ImGuiKey.Enter,
                (int) Keys.Escape => ImGuiKey.Escape,
                (int) Keys.OemQuotes => ImGuiKey.Apostrophe,
                (int) Keys.Oemcomma => ImGuiKey.Comma,
                (int) Keys.OemMinus => ImGuiKey.Minus,
                (int) Keys.OemPeriod => ImGuiKey.Period,
                (int) Keys.OemQuestion => ImGuiKey.Slash,
                (int) Keys.OemSemicolon => ImGuiKey.Semicolon,
                (int) Keys.Oemplus => ImGuiKey.Equal,
                (int) Keys.OemOpenBrackets => ImGuiKey.LeftBracket,
                (int) Keys.OemPipe => ImGuiKey.Backslash,
                (int) Keys.OemCloseBrackets => ImGuiKey.RightBracket,
                (int) Keys.Oemtilde => ImGuiKey.GraveAccent,
                (int) Keys.CapsLock => ImGuiKey.CapsLock,
                (int) Keys.Scroll => ImGuiKey.ScrollLock,
                (int) Keys.NumLock => ImGuiKey.NumLock,
                (int) Keys.PrintScreen => ImGuiKey.PrintScreen,
                (int) Keys.Pause => ImGuiKey.Pause,
                (int) Keys.Decimal => ImGuiKey.KeypadDecimal,
                (int) Keys.Divide => ImGuiKey.KeypadDivide,
                (int) Keys.Multiply => ImGuiKey.KeypadMultiply,
                (int) Keys.Subtract => ImGuiKey.KeypadSubtract,
                (int) Keys.Add => ImGuiKey.KeypadAdd,
                (int) Keys.LControlKey => ImGuiKey.LeftCtrl,
                (int) Keys.LShiftKey => ImGuiKey.LeftShift,
                (int) Keys.LMenu => ImGuiKey.LeftAlt,
                (int)  Keys.LWin => ImGuiKey.LeftSuper,
                (int) Keys.RControlKey => ImGuiKey.RightCtrl,
                (int) Keys.RShiftKey => ImGuiKey.RightShift,
                (int) Keys.RMenu => ImGuiKey.RightAlt,
                (int)  Keys.RWin => ImGuiKey.RightSuper,
                (int) Keys.Apps => ImGuiKey.Menu,
                (int) Keys.ControlKey => ImGuiKey.ImGuiMod_Ctrl,
                (int) Keys.ShiftKey => ImGuiKey.ImGuiMod_Shift,
                (int) Keys.Menu => ImGuiKey.ImGuiMod_Alt,
                _ => ImGuiKey.None
            };
        }
    }

    /// <summary>
    /// WinForms Keys values without modifier flags are Win32 virtual-key codes, which is what lets
    /// KeyInterop translate them to and from WPF Key.
    /// </summary>
    public static class ImGuiKeyExtensionsWpf
    {
        public static Key ToWpfKey(this ImGuiKey imGuiKey)
        {
            // ToWinFormsKeys never sets modifier flags, so the int passed here is a plain
            // virtual-key code.
            return KeyInterop.KeyFromVirtualKey((int)imGuiKey.ToWinFormsKeys());
        }

        public static ImGuiKey ToImGuiKey(this Key key)
        {
            // The virtual-key code is cast to Keys and handed to the WinForms overload, so WPF
            // keys follow exactly the same table.
            return ((Keys)KeyInterop.VirtualKeyFromKey(key)).ToImGuiKey();
        }
    }
}
