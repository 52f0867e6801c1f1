// Stand-in for the Input System's controls: InputControl, ButtonControl (state kept by InputSim), KeyControl.
namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; }
        public string displayName { get; }
        public string shortDisplayName { get; }
        public InputDevice device { get; }
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;

        internal InputControl(InputDevice device, string name, string displayName, string shortDisplayName = null)
        {
            this.device = device; this.name = name; this.displayName = displayName; this.shortDisplayName = shortDisplayName;
        }
        /// <summary>
        /// Gives only the path in this stub; the Input System's own controls prefix it with their
        /// layout name, as "Key:/Keyboard/a".
        /// </summary>
        public override string ToString() => path;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool down;
        internal int downFrame = -1;

        internal ButtonControl(InputDevice device, string name, string displayName, string shortDisplayName = null)
            : base(device, name, displayName, shortDisplayName) { }

        public bool isPressed => down;
        public bool wasPressedThisFrame => down && downFrame == InputSim.Frame;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(InputDevice device, Key key, string name, string displayName) : base(device, name, displayName) { keyCode = key; }
    }
}
