// Stands in for the PELLANOR plugin's InputProvider (Common.Input): base of the input sources. Enabled providers
// are listed in Instances; CombinedInput sums an axis over the providers of a kind and ORs a button.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PELLANOR.Common.Input
{
    public abstract class InputProvider : MonoBehaviour
    {
        public static List<InputProvider> Instances = new List<InputProvider>();

        public static float CombinedInput<T>(Func<T, float> selector) where T : InputProvider
        {
            float sum = 0f;
            foreach (InputProvider provider in Instances)
            {
                if (provider is T p)
                {
                    sum += selector(p);
                }
            }

            return sum;
        }

        public static bool CombinedInput<T>(Func<T, bool> selector) where T : InputProvider
        {
            foreach (InputProvider provider in Instances)
            {
                if (provider is T p && selector(p))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnEnable()
        {
            Instances.Add(this);
        }

        private void OnDisable()
        {
            Instances.Remove(this);
        }
    }
}
