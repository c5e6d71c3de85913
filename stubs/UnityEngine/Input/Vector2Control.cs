// Stand-in for Unity's Input System package: a two-axis control of a device (e.g. Mouse.position).
using System;

namespace UnityEngine.InputSystem.Controls
{
    public partial class Vector2Control
    {
        private readonly Func<Vector2> m_Read;

        internal Vector2Control(Func<Vector2> read) { m_Read = read; }

        public Vector2 ReadValue() => m_Read();
    }
}
