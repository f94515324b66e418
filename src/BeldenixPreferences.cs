namespace Beldenix
{
    /// <summary>
    /// Project preferences: the layers the visibility and tap raycasts see (all by default) and
    /// whether the visibility pass runs every frame for debugging.
    /// </summary>
    internal class BeldenixPreferences
    {
        internal static BeldenixPreferences instance { get; } = new BeldenixPreferences();

        internal bool debugRenderingEngine;
        internal int visibilityLayerMask = -1;
        internal int interactionLayerMask = -1;
    }
}
