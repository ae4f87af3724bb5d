using System;
using System.Windows;

namespace Module.Frontend.Launcher
{
    /// <summary>
    /// Content shown over the dimmed window; Close raises Hide, which takes the dimming screen away.
    /// </summary>
    internal class ModalElement
    {
        public readonly UIElement Content;

        public event Action Hide = () => { };

        public ModalElement(UIElement content)
        {
            Content = content;
        }

        public void Close() => Hide();
    }

    internal enum AreaOrientation
    {
        Vertical,
        Horizontal
    }
}
