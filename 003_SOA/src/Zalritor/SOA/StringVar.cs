/*
 * Holds one string as an asset and raises OnValueChanged with the new text whenever Value changes.
 */
using System;
using Telsalin.Core.SOA;
using UnityEngine;

namespace Zalritor.SOA
{
    /// <summary>Shared string asset (e.g. <c>Net/ZalritorRtEndpoint</c>).</summary>
    public class StringVar : StringVarBase
    {
        [SerializeField] private string value;

        public override event Action<string> OnValueChanged;

        public override string Value
        {
            get => value;
            set
            {
                // String equality compares contents, so changing null to an empty string still
                // notifies.
                if (this.value == value) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }
}
