using UnityEngine;
using UnityEngine.Rendering;
using System.Reflection;

namespace Beldenix
{
    public static class BeldenixRenderPipelineUtil
    {
        static bool _initialized = false;
        /// <summary>
        /// Finds the property by reflection once, so this builds on versions where the property
        /// does not exist. After that, _currentRenderPipeline stays null.
        /// </summary>
        static void Initialize()
        {
            if (!_initialized)
            {
                // try fetch the render pipeline property
                var properties = typeof(GraphicsSettings).GetProperties();
                foreach (var p in properties)
                {
                    if (p.Name == "currentRenderPipeline")
                    {
                        _currentRenderPipeline = p;
                        break;
                    }
                }
                _initialized = true;
            }
        }
        
        /// <summary>
        /// Check to see if the `GraphicsSettings.currentRenderPipeline` property is set.
        /// This property is missing in Unity versions prior to 2019, so trying to access
        /// it directly will cause typecheck errors for some platforms.
        /// </summary>
        /// <returns><c>true</c>, if custom render pipeline is used, <c>false</c> otherwise.</returns>
        public static bool IsUsingCustomRenderPipeline()
        {
            Initialize();
            if (_currentRenderPipeline != null)
            {
                // A non-null pipeline asset means a scriptable render pipeline is active.
                return _currentRenderPipeline.GetValue(null, null) != null;
            }
            return false;
        }

        static PropertyInfo _currentRenderPipeline;
        static object _cachedRenderPipelineObject = null;
        static bool _usingURP = false;
        public static bool IsUsingUniversalRenderPipeline()
        {
            Initialize();
            if (_currentRenderPipeline != null)
            {
                object renderPipelineObject = _currentRenderPipeline.GetValue(null, null);
                if (renderPipelineObject != _cachedRenderPipelineObject)
                {
                    // field has changed or first call
                    string pipelineName = "" + renderPipelineObject;
                    _usingURP = pipelineName.Contains("UniversalRenderPipelineAsset");
                }
                return _usingURP;
            }
            return false;
        }
    }
}
