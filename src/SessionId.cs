/*
 * Supplies a random GUID string that is created on the first read of Value and returned unchanged
 * on every later read.
 */
using System;
using UnityEngine;

namespace Beldenix
{
    static class SessionId
    {
        static string value = null;
        internal static string Value
        {
            get
            {
                if (value == null)
                {
                    // Default GUID format: 36 characters with hyphens.
                    value = Guid.NewGuid().ToString();
                }
                return value;
            }
        }
    }
}
