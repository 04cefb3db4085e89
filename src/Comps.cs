/*
 * Three building components draw a texture over their parent each time it is drawn. Each is
 * configured by a properties class whose constructor sets the matching component class. The first
 * draws at a fixed altitude layer with no tint. The other two use a shared property block to set
 * the alpha, which can pulse between 0.3 and 1. The effect component can also attach a mote to the
 * building.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace CombineColonistsMod
{
    public class CompProperties_BuildingOverlay : CompProperties
    {
        public string overlayTexturePath = "UI/Overlays/DefaultOverlay";
        public Vector2 overlayDrawSize = new Vector2(1.5f, 1.5f);
        public Vector3 overlayOffset = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// Setting this false in the def turns the overlay off entirely.
        /// </summary>
        public bool shouldAlwaysShow = true;

        public CompProperties_BuildingOverlay()
        {
            this.compClass = typeof(CompBuildingOverlay);
        }
    }

    public class CompBuildingOverlay : ThingComp
    {
        public CompProperties_BuildingOverlay Props => (CompProperties_BuildingOverlay)base.props;

        public override void PostDraw()
        {
            base.PostDraw();

            if (!Props.shouldAlwaysShow)
                return;

            // Only y is replaced: x and z come from the parent's position plus the offset, while
            // the altitude comes from a layer, lowered by 0.05.
            Vector3 drawPos = parent.DrawPos + Props.overlayOffset;
            drawPos.y = ((AltitudeLayer)17).AltitudeFor() - 0.05f;

            Material overlayMat = MaterialPool.MatFrom(Props.overlayTexturePath, ShaderDatabase.TransparentPostLight);

            Graphics.DrawMesh(
                MeshPool.plane10,
                Matrix4x4.TRS(drawPos, Quaternion.identity, new Vector3(Props.overlayDrawSize.x, 1f, Props.overlayDrawSize.y)),
                overlayMat,
                0
            );
        }
    }

    public class CompProperties_OverlayEffect : CompProperties
    {
        public bool PulsatingEffect;
        public bool GlowingRingEffect;
        public bool ShouldDrawOverlay;
        public string OverlayTexturePath = "UI/Overlays/QuestionMark";
        public float SizeX = 5f;
        public float SizeY = 3f;
        public Vector3 Offset = new Vector3(0f, 0f, 0f);

        public CompProperties_OverlayEffect()
        {
            this.compClass = typeof(CompOverlayEffect);
        }
    }

    public class CompOverlayEffect : ThingComp
    {
        /// <summary>
        /// Pulse state is kept per instance, so each building pulses independently.
        /// </summary>
        private float pulseAlpha = 1.0f;
        private bool pulseIncreasing = true;
        private MoteBubble ringMote;
        /// <summary>
        /// One block is shared by every instance; this works because each draw sets the colour just
        /// before its own DrawMesh call.
        /// </summary>
        private static readonly MaterialPropertyBlock propBlock = new MaterialPropertyBlock();
        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");

        public CompProperties_OverlayEffect Props => (CompProperties_OverlayEffect)base.props;

        public override void PostDraw()
        {
            base.PostDraw();

            if (!Props.ShouldDrawOverlay)
                return;

            Vector3 drawPos = parent.DrawPos + Props.Offset;
            Material overlayMaterial = MaterialPool.MatFrom(Props.OverlayTexturePath, ShaderDatabase.MetaOverlay);

            // The tint is white, so only the alpha changes and the texture's colours are kept.
            float drawAlpha = Props.PulsatingEffect ? GetPulsatingAlpha() : 1f;
            propBlock.SetColor(ColorPropertyId, new Color(1f, 1f, 1f, drawAlpha));

            Graphics.DrawMesh(
                MeshPool.plane10,
                Matrix4x4.TRS(drawPos, Quaternion.identity, new Vector3(Props.SizeX, 1f, Props.SizeY)),
                overlayMaterial,
                0,
                null,
                0,
                propBlock
            );

            if (Props.GlowingRingEffect && (ringMote == null || ringMote.Destroyed))
            {
                // Attaches a thought-bubble mote to the building and spawns it at the building's
                // cell; a new one is made only once the last one is gone.
                MoteBubble mote = (MoteBubble)ThingMaker.MakeThing(ThingDefOf.Mote_ThoughtGood);
                mote.Attach(new TargetInfo(parent));
                GenSpawn.Spawn(mote, parent.Position, parent.Map);
                ringMote = mote;
            }
        }

        /// <summary>
        /// Steps the alpha by 0.02 per draw, bouncing between 1 and 0.3 (about 35 draws per sweep).
        /// While the game is paused it returns the current value, freezing the pulse.
        /// </summary>
        private float GetPulsatingAlpha()
        {
            if (Find.TickManager.Paused)
                return pulseAlpha; // freeze effect when paused

            if (pulseIncreasing)
            {
                pulseAlpha += 0.02f;
                if (pulseAlpha >= 1f) pulseIncreasing = false;
            }
            else
            {
                pulseAlpha -= 0.02f;
                if (pulseAlpha <= 0.3f) pulseIncreasing = true;
            }
            return pulseAlpha;
        }
    }

    public class CompProperties_StaticOverlay : CompProperties
    {
        public bool pulsatingEffect = false;
        public string overlayTexturePath = "UI/Overlays/DefaultOverlay";
        public Vector2 overlayDrawSize = new Vector2(1.5f, 1.5f);
        public Vector3 overlayOffset = new Vector3(0f, 0f, 0f);
        public bool shouldAlwaysShow = true;

        public CompProperties_StaticOverlay()
        {
            this.compClass = typeof(CompStaticOverlay);
        }
    }

    public class CompStaticOverlay : ThingComp
    {
        private float pulseAlpha = 1.0f;
        private bool pulseIncreasing = true;
        private static readonly MaterialPropertyBlock propBlock = new MaterialPropertyBlock();
        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");

        public CompProperties_StaticOverlay Props => (CompProperties_StaticOverlay)base.props;

        public override void PostDraw()
        {
            base.PostDraw();

            if (!Props.shouldAlwaysShow)
                return;

            // Lifts the draw position 3 units in altitude above the parent's, so the overlay sorts
            // above it.
            Vector3 drawPos = parent.DrawPos + Props.overlayOffset + new Vector3(0f, 3f, 0f);
            Material overlayMat = MaterialPool.MatFrom(Props.overlayTexturePath, ShaderDatabase.MetaOverlay);

            float drawAlpha = Props.pulsatingEffect ? GetPulsatingAlpha() : 1f;
            propBlock.SetColor(ColorPropertyId, new Color(1f, 1f, 1f, drawAlpha));

            Graphics.DrawMesh(
                MeshPool.plane10,
                Matrix4x4.TRS(drawPos, Quaternion.identity, new Vector3(Props.overlayDrawSize.x, 1f, Props.overlayDrawSize.y)),
                overlayMat,
                0,
                null,
                0,
                propBlock
            );
        }

        /// <summary>
        /// Same bounce as the other component, but it keeps stepping while the game is paused.
        /// </summary>
        private float GetPulsatingAlpha()
        {
            if (pulseIncreasing)
            {
                pulseAlpha += 0.02f;
                if (pulseAlpha >= 1f) pulseIncreasing = false;
            }
            else
            {
                pulseAlpha -= 0.02f;
                if (pulseAlpha <= 0.3f) pulseIncreasing = true;
            }
            return pulseAlpha;
        }
    }
}
