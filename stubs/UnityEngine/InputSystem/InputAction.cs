// Stand-in for the Input System's InputAction and InputBinding: an action is pressed when one of its bound controls is.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path;
        public string effectivePath => path;
    }

    public class InputAction
    {
        readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name ?? "";
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public void AddBinding(string path)
        {
            if (enabled) throw new InvalidOperationException($"Cannot add a binding to action '{name}' while it is enabled");
            _bindings.Add(new InputBinding { path = path });
        }

        IEnumerable<InputControl> Bound => _bindings.SelectMany(b => InputSystem.FindControls(b.effectivePath));

        public bool WasPressedThisFrame() => enabled && Bound.Any(c => c is ButtonControl b && b.wasPressedThisFrame);

        // "LMB | R": each bound control's short name, else its display name; an unresolved path as written.
        public string GetBindingDisplayString() => string.Join(" | ", _bindings.Select(b =>
            InputSystem.FindControls(b.effectivePath).Select(c => c.shortDisplayName ?? c.displayName).FirstOrDefault() ?? b.effectivePath));

        public override string ToString() => $"{name}[{string.Join(",", _bindings.Select(b => b.path))}]";
    }
}
