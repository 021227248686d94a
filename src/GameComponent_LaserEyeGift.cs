/*
 * Delivers one laser-eye genepack per game by drop pod, 5 to 10 in-game days after scheduling.
 * EnsureScheduled picks the target tick once. The tick handler waits for that tick, then drops the
 * pack at the centre of a player home map, falling back to the current map, and sends a positive
 * letter. The scheduled tick and the delivered flag are both saved, so a reload neither re-rolls
 * the delay nor repeats the gift.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace LaserEyeGeneLib
{
    public class GameComponent_LaserEyeGift : GameComponent
    {
        private const int TicksPerDay = 60000;
        /// <summary>
        /// With 60000 ticks per day, the delay is drawn from 300000 to 600000 ticks inclusive.
        /// </summary>
        private const int MinDelayTicks = 5 * TicksPerDay;
        private const int MaxDelayTicks = 10 * TicksPerDay;
        /// <summary>
        /// Delivery is only attempted on ticks that are multiples of 250, so it can land up to 249
        /// ticks after scheduledTick.
        /// </summary>
        private const int CheckIntervalTicks = 250;

        private bool delivered;
        /// <summary>
        /// A value of -1 means not yet scheduled, and it is also the load default for saves that
        /// lack the key.
        /// </summary>
        private int scheduledTick = -1;

        public GameComponent_LaserEyeGift(Game game)
        {
        }

        public override void StartedNewGame()
        {
            base.StartedNewGame();
            EnsureScheduled();
        }

        public override void LoadedGame()
        {
            base.LoadedGame();
            EnsureScheduled();
        }

        public override void GameComponentTick()
        {
            if (delivered)
            {
                return;
            }

            // Without this call an unscheduled -1 would always be below TicksGame, and the pack
            // would drop on the first qualifying tick.
            EnsureScheduled();
            if (Find.TickManager.TicksGame < scheduledTick
                || Find.TickManager.TicksGame % CheckIntervalTicks != 0)
            {
                return;
            }

            Map map = Find.Maps.FirstOrDefault(playerMap => playerMap != null && playerMap.IsPlayerHome);
            if (map == null)
            {
                map = Find.CurrentMap;
            }
            // With no map at all, delivered stays false, so the attempt repeats at the next
            // 250-tick check.
            if (map == null)
            {
                return;
            }

            Genepack genepack = MakeLaserEyeGenepack();
            DropPodUtility.DropThingsNear(
                map.Center,
                map,
                new List<Thing> { genepack },
                110,
                canInstaDropDuringInit: false,
                leaveSlag: false,
                canRoofPunch: true,
                forbid: false);

            Find.LetterStack.ReceiveLetter(
                "激光眼基因包抵达",
                "一个装有激光眼基因的基因包通过空投舱降落在殖民地附近。将它放入基因库后，就可以在基因组装器中制作对应的异种胚种。",
                LetterDefOf.PositiveEvent,
                new LookTargets(genepack));
            // The flag is set only after the drop and the letter, which makes this the sole path
            // that ends the schedule.
            delivered = true;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref scheduledTick, "scheduledTick", -1);
            Scribe_Values.Look(ref delivered, "delivered", defaultValue: false);
        }

        private void EnsureScheduled()
        {
            if (delivered || scheduledTick >= 0)
            {
                return;
            }

            scheduledTick = Find.TickManager.TicksGame + Rand.RangeInclusive(MinDelayTicks, MaxDelayTicks);
        }

        private static Genepack MakeLaserEyeGenepack()
        {
            Genepack genepack = (Genepack)ThingMaker.MakeThing(ThingDefOf.Genepack);
            genepack.Initialize(new List<GeneDef> { DefOfRefs.LaserEyeGene_LaserEye });
            return genepack;
        }
    }
}
