/*
 * Loads the merge and cancel command icons once at startup; a missing texture is reported as an
 * error.
 */
using UnityEngine;
using Verse;

namespace CombineColonistsMod
{
    [StaticConstructorOnStartup]
    internal static class ColonistMergerTextures
    {
        public static readonly Texture2D MergeIcon = ContentFinder<Texture2D>.Get("UI/Commands/MergeCaravans", true);
        public static readonly Texture2D CancelIcon = ContentFinder<Texture2D>.Get("UI/Buttons/Delete", true);
    }
}
