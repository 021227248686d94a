/*
 * Computes eye positions relative to a pawn's draw position for a given facing, so beams can start
 * from the eyes. GetEyeOffsets tries a chain of sources in order. First come both eye-tagged wound
 * anchors of the body type. If only one eye anchor is usable, it is spread into a pair. Next is a
 * usable FullHead-group anchor with a fixed eye spread. Last is a pair built only from the
 * fallback direction. GetEyeCenterOffset averages whichever pair results.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace LaserEyeGeneLib
{
    public static class LaserEyeAnchorUtility
    {
        private const string LeftEyeAnchorTag = "LeftEye";
        private const string RightEyeAnchorTag = "RightEye";
        private const string FullHeadGroupDefName = "FullHead";

        public static Vector3 GetEyeCenterOffset(Pawn pawn, Rot4 rotation, Vector3 fallbackDirection)
        {
            GetEyeOffsets(pawn, rotation, fallbackDirection, out Vector3 leftOffset, out Vector3 rightOffset);
            return (leftOffset + rightOffset) * 0.5f;
        }

        public static void GetEyeOffsets(Pawn pawn, Rot4 rotation, Vector3 fallbackDirection, out Vector3 leftOffset, out Vector3 rightOffset)
        {
            var offsets = new List<Vector3>(2);
            // TryGetEyeOffset writes zero into the out value on failure, so both outs always hold
            // a defined value before the fallbacks overwrite them.
            if (TryGetEyeOffset(pawn, LeftEyeAnchorTag, rotation, out leftOffset))
            {
                offsets.Add(leftOffset);
            }

            if (TryGetEyeOffset(pawn, RightEyeAnchorTag, rotation, out rightOffset))
            {
                offsets.Add(rightOffset);
            }

            if (offsets.Count == 2)
            {
                return;
            }

            // The single anchor found, left or right, is treated as the midpoint, and the pair is
            // placed around it using half of the fallback eye gap.
            if (offsets.Count == 1)
            {
                Vector3 existingOffset = offsets[0];
                GetFallbackEyeOffsets(fallbackDirection, out Vector3 fallbackLeft, out Vector3 fallbackRight);
                // Half the gap from the fallback pair is right times 0.09, so each eye sits 0.09
                // units either side of the chosen centre along the sideways axis.
                Vector3 fallbackEyeOffset = (fallbackRight - fallbackLeft) * 0.5f;

                leftOffset = existingOffset - fallbackEyeOffset;
                rightOffset = existingOffset + fallbackEyeOffset;
                return;
            }

            if (TryGetHeadOffset(pawn, rotation, out Vector3 headOffset))
            {
                GetFallbackEyeOffsets(fallbackDirection, out Vector3 fallbackLeft, out Vector3 fallbackRight);
                Vector3 fallbackEyeOffset = (fallbackRight - fallbackLeft) * 0.5f;

                leftOffset = headOffset - fallbackEyeOffset;
                rightOffset = headOffset + fallbackEyeOffset;
                return;
            }

            // With no usable anchor at all, both eyes come purely from the fallback direction.
            GetFallbackEyeOffsets(fallbackDirection, out leftOffset, out rightOffset);
        }

        private static bool TryGetEyeOffset(Pawn pawn, string anchorTag, Rot4 rotation, out Vector3 offset)
        {
            offset = Vector3.zero;
            if (pawn?.story?.bodyType?.woundAnchors == null)
            {
                return false;
            }

            List<BodyTypeDef.WoundAnchor> woundAnchors = pawn.story.bodyType.woundAnchors;
            for (int i = 0; i < woundAnchors.Count; i++)
            {
                BodyTypeDef.WoundAnchor anchor = woundAnchors[i];
                // Only the first anchor with the matching tag that is usable for this rotation is
                // taken, and its offset is computed by the game's anchor maths.
                if (anchor.tag != anchorTag || !PawnDrawUtility.AnchorUsable(pawn, anchor, rotation))
                {
                    continue;
                }

                PawnDrawUtility.CalcAnchorData(pawn, anchor, rotation, out offset, out _);
                return true;
            }

            return false;
        }

        private static bool TryGetHeadOffset(Pawn pawn, Rot4 rotation, out Vector3 offset)
        {
            offset = Vector3.zero;
            if (pawn?.story?.bodyType?.woundAnchors == null)
            {
                return false;
            }

            List<BodyTypeDef.WoundAnchor> woundAnchors = pawn.story.bodyType.woundAnchors;
            for (int i = 0; i < woundAnchors.Count; i++)
            {
                BodyTypeDef.WoundAnchor anchor = woundAnchors[i];
                // Head anchors are matched by their group's defName rather than a tag, and anchors
                // with no group are skipped.
                if (anchor.group == null || anchor.group.defName != FullHeadGroupDefName || !PawnDrawUtility.AnchorUsable(pawn, anchor, rotation))
                {
                    continue;
                }

                PawnDrawUtility.CalcAnchorData(pawn, anchor, rotation, out offset, out _);
                return true;
            }

            return false;
        }

        private static Vector3 GetFallbackEyeOffset(Vector3 fallbackDirection)
        {
            GetFallbackEyeOffsets(fallbackDirection, out Vector3 leftOffset, out Vector3 rightOffset);
            return (leftOffset + rightOffset) * 0.5f;
        }

        private static void GetFallbackEyeOffsets(Vector3 fallbackDirection, out Vector3 leftOffset, out Vector3 rightOffset)
        {
            // Height is dropped so only the horizontal direction counts, and a near-zero vector
            // becomes forward so the normalise below has a direction.
            Vector3 forward = fallbackDirection.Yto0();
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }

            forward = forward.normalized;
            Vector3 right = forward.RotatedBy(90f).normalized;
            // Worked example: direction (0,0,1) gives right (1,0,0) and centre (0,0,0.30), so the
            // left eye is at (-0.09,0,0.30) and the right eye at (0.09,0,0.30).
            Vector3 center = forward * 0.18f + Vector3.forward * 0.12f;
            leftOffset = center - right * 0.09f;
            rightOffset = center + right * 0.09f;
        }
    }
}
