/*
 * Keeps one copy of each material per shader. GetVariant copies mat, assigns shaderOverride or the
 * shader found by name, and returns that same copy for later calls with the same key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    public static class BeldenixMaterialCache
    {
        static Dictionary<string, Material> _materials = new Dictionary<string, Material>();

        public static Material GetVariant(Material mat, string shaderName, Shader shaderOverride)
        {
            if (shaderName == null && shaderOverride != null)
            {
                shaderName = "(custom)" + shaderOverride.name;
            }

            // Keyed by material name rather than identity, so same-named materials share a
            // variant; a destroyed cached copy counts as missing and is rebuilt.
            string keyName = mat.name + "~" + shaderName;
            if (_materials.ContainsKey(keyName) && _materials[keyName] != null)
            {
                BeldenixDebug.Log("Reuse cached material (" + keyName + ")");
                return _materials[keyName];
            }

            BeldenixDebug.Log("Cache new material (" + keyName + ")");
            Material newMat = new Material(mat);
            if (shaderOverride != null)
            {
                newMat.shader = shaderOverride;
            }
            else
            {
                newMat.shader = Shader.Find(shaderName);
            }
            _materials[keyName] = newMat;
            return newMat;
        }
    }
}
