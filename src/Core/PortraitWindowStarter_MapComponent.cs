/*
 * Per map, this component opens the portrait window and prepares the head-icon renderer during
 * ticks, and every 60 ticks it may give unseen humanlike pawns on this map a random portrait. Each
 * pawn is rolled once: its ID goes into a set saved with the map. Every 864000 ticks, IDs matching
 * no living world pawn and no pawn on any map are dropped, and their portrait data is removed.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Verse;

namespace PortraitMod.Core
{

    public class PortraitWindowStarter_MapComponent : MapComponent
    {
        private bool portraitWindowAdded = false;
        private bool headRendererInitialized = false;
        private int tickCounter = 0;
        /// <summary>
        /// Neither counter is saved, so both intervals restart from zero after loading.
        /// </summary>
        private int cleanCounter = 0; // 清理计数器
        
        // 存储已检查过的pawn ID，避免重复处理
        private HashSet<int> checkedPawnIDs = new HashSet<int>();

        public PortraitWindowStarter_MapComponent(Map map) : base(map) { }

        public override void MapComponentTick()
        {
            base.MapComponentTick();

            if (!portraitWindowAdded && Find.WindowStack != null)
            {
                var existing = Find.WindowStack.WindowOfType<PortraitWindow>();
                // The flag is only set when this component adds the window, so an already open
                // window keeps this check running on later ticks.
                if (existing == null)
                {
                    Find.WindowStack.Add(new PortraitWindow());
                    portraitWindowAdded = true;
                }
            }

            // 延迟初始化头像渲染器
            if (!headRendererInitialized)
            {
                // Runs on the first tick of each map's component, so several maps each call it
                // once.
                HeadIconRenderer.Initialize();
                headRendererInitialized = true;
            }

            tickCounter++;

            // 每60 tick检查一次新出现的人形单位
            if (tickCounter >= 60)
            {
                tickCounter = 0;
                var settings = PortraitModMain.Settings;
                if (settings.randomAssignEnabled)
                {
                    CheckNewPawns();
                }
            }
            
            // 每864000 tick清理一次无效的pawn ID
            cleanCounter++;
            if (cleanCounter >= 864000)
            {
                cleanCounter = 0;
                CleanupInvalidPawnIDs();
            }
        }

        private void CheckNewPawns()
        {
            var settings = PortraitModMain.Settings;
            // Returning before the loop leaves pawns unmarked, so they can still be rolled once
            // the chance is raised.
            if (settings.randomAssignChance <= 0f) return;

            string folderPath = settings.folderPath;
            var imagesList = PortraitCache.GetImageFiles(folderPath);
            // An empty or missing image list also returns before marking anyone.
            if (imagesList.Count == 0) return;

            foreach (Pawn pawn in map.mapPawns.AllPawns)
            {
                // The ID is marked before the roll, so a pawn that loses the roll or already has a
                // portrait is never rolled again.
                if (pawn.RaceProps.Humanlike && !checkedPawnIDs.Contains(pawn.thingIDNumber))
                {
                    // 标记该pawn已被检查
                    checkedPawnIDs.Add(pawn.thingIDNumber);

                    if (Rand.Chance(settings.randomAssignChance))
                    {
                        if (!PortraitManager.Instance.HasPortrait(pawn))
                        {
                            // The integer overload excludes the maximum: three images give index
                            // 0, 1 or 2.
                            string imageRel = imagesList[UnityEngine.Random.Range(0, imagesList.Count)];
                            // 使用UV参数设置随机头像
                            PortraitManager.Instance.SetPortraitUV(pawn, imageRel, 0.0f, 1.0f, 0.0f, 1.0f);
                        }
                    }
                }
            }
        }

        // 清理无效的pawn ID
        private void CleanupInvalidPawnIDs()
        {
            if (checkedPawnIDs.Count == 0) return;

            // 收集当前所有现存的人（包括世界中和地图上的人）
            HashSet<int> validIDs = new HashSet<int>(
                Find.WorldPawns.AllPawnsAlive.Select(p => p.thingIDNumber)
            );
            
            // 添加地图上的人
            foreach (Map map in Find.Maps)
            {
                // Pawns on every map count as valid, so IDs seen here survive while the pawn is
                // elsewhere.
                foreach (Pawn pawn in map.mapPawns.AllPawns)
                {
                    validIDs.Add(pawn.thingIDNumber);
                }
            }

            // 找出需要移除的无效ID
            List<int> invalidIDs = new List<int>();
            // Invalid IDs are gathered first because removing from a HashSet while enumerating it
            // throws.
            foreach (int id in checkedPawnIDs)
            {
                if (!validIDs.Contains(id))
                {
                    invalidIDs.Add(id);
                }
            }

            // 移除无效ID并清理头像数据
            foreach (int id in invalidIDs)
            {
                checkedPawnIDs.Remove(id);
                // 同时清理对应的头像数据
                PortraitManager.Instance.RemovePortrait(id);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // The same call writes the set when saving and reads it back when loading.
            Scribe_Collections.Look(ref checkedPawnIDs, "checkedPawnIDs", LookMode.Value);
            
            // 确保集合不为null
            if (checkedPawnIDs == null)
            {
                checkedPawnIDs = new HashSet<int>();
            }
        }

    }
}
