using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    
    internal class BeldenixAdContentPool
    {
        /// <summary>
        /// Static, so every pool instance shares it. UpdatePoolSizes clears it at most once per
        /// second and SyncPlacements clears it on every resync, so values live at most until then.
        /// </summary>
        internal static Dictionary<string, int> maxActiveAdContentsByFormat = new Dictionary<string, int>();
        /// <summary>
        /// Static and never cleared here: once a format has a container, later calls only grow or
        /// adjust it.
        /// </summary>
        internal static Dictionary<string, MinMaxRingBuffer> formatContainers = new Dictionary<string, MinMaxRingBuffer>();

        /* timestamps */
        private float lastPoolCheckTime = 0;
        private float lastDiagnosticTime = 0; // used for auto ad content pool check
        
        /* ad content pool by ad format id */
        private Dictionary<string, List<BeldenixAdContent>> adContentsByFormat = new Dictionary<string, List<BeldenixAdContent>>();
        
        /* placements using pools, in a stable sorted order */
        private List<BeldenixPlacement> orderedPlacements = new List<BeldenixPlacement>();

        /* ad contents by channel number (for all adFormats) one per ad format per channel number */
        private Dictionary<string, Dictionary<int, BeldenixPoolAdContentContainer>> channelsByFormat = new Dictionary<string, Dictionary<int, BeldenixPoolAdContentContainer>>();
        
        /* constructor */
        public BeldenixAdContentPool()
        {
            /* init timestamp */
            lastPoolCheckTime = Time.unscaledTime;
        }

        /* get effective adContent */
        internal BeldenixAdContent GetEffectiveAdContent(BeldenixPlacement placement)
        {
            /* update placements */
            SyncPlacements();
            
            /* check override first */
            if (placement.overrideAdContent != null)
            {
                // SyncPlacements runs first, so the result reflects releases made since the last
                // call. overrideAdContent takes precedence over mainAdContent; null when neither is set.
                return placement.overrideAdContent;
            }
            
            /* fallback to main ad content */
            return placement.mainAdContent;
        }

        /* indicates whether we are managing ads with given adContent by pool system */
        internal bool IsManagedByPool(BeldenixAdContent adContent)
        {
            // AdContentPoolMode set to None turns pooling off for everything; Force applies it to every
            // placement whatever UseAdContentPool says.
            if (adContent == null || BeldenixSDK.AdContentPoolMode == OverrideMode.None)
            {
                return false;
            }

            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                if (placement.UseAdContentPool || BeldenixSDK.AdContentPoolMode == OverrideMode.Force)
                {
                    if (placement.mainAdContent == adContent)
                    {
                        return true;
                    }

                    if (placement.overrideAdContent == adContent)
                    {
                        return true;
                    }
                }
            }

            // Only contents held as mainAdContent or overrideAdContent by a pooled placement count, so content sitting
            // in a format list without any holder reports false.
            return false;
        }

        /* delete all references to this adContent */
        internal void RemoveAdContent(BeldenixAdContent adContent)
        {
            /* remove from ad content lists */
            foreach (List<BeldenixAdContent> container in adContentsByFormat.Values)
            {
                container.Remove(adContent);
            }

            // Iterating a copy keeps the loop valid if EnabledPlacements changes while ClearContent stops a
            // channel.
            List<BeldenixPlacement> placements = new List<BeldenixPlacement>();
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                placements.Add(placement);
            }
            
            // ClearContent is called while currentContent still matches, before mainAdContent and overrideAdContent are cleared.
            foreach (BeldenixPlacement placement in placements)
            {
                /* remove all references to requested ad content */
                if (placement.currentContent == adContent)
                {
                    /* stop channel */
                    placement.ClearContent();
                }

                if (placement.mainAdContent == adContent)
                {
                    placement.mainAdContent = null;
                }

                if (placement.overrideAdContent == adContent)
                {
                    placement.overrideAdContent = null;
                }
            }
        }

        /* sync ad contents across ad channels */
        internal void Sync()
        {
            /* check ad contents by channel number */
            UpdatePoolSizes();

            /* ensure placements are up to date */
            SyncPlacements();

            /* periodic diagnostic */
            if (BeldenixDiagnosticLog.IsEnabled && Time.unscaledTime - lastDiagnosticTime >= 10f)
            {
                lastDiagnosticTime = Time.unscaledTime;
                DumpPlacements();
            }
        }

        /* dump placements using pool and status */
        private void DumpPlacements()
        {
            // Same filter as ListPlacements, but over the full registry, so placements registered
            // since the last sync also appear.
            List<BeldenixPlacement> placements = new List<BeldenixPlacement>();
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                if (placement != null)
                {
                    if ((placement.UseAdContentPool && BeldenixSDK.AdContentPoolMode != OverrideMode.None) || BeldenixSDK.AdContentPoolMode == OverrideMode.Force)
                    {
                        if (placement.IsEligibleForPool() && placement.adFormat != null && !placement.adFormat.IsAudio())
                        {
                            placements.Add(placement);
                        }
                    }
                }
            }

            BeldenixDiagnosticLog.Info("PLACEMENTS", " ---- Number of placements using pool: " + placements.Count + " ----");

            foreach (BeldenixPlacement placement in placements)
            {
                if (placement != null)
                {
                    string color0 = string.Empty;
                    string color1 = string.Empty;
                    // Color tags are added only in the editor. Red means displayedTexture is null or CanRender() is
                    // false, green means mainAdContent equals currentContent, yellow covers the rest.
                    if (Application.isEditor)
                    {
                        if (placement.displayedTexture == null || !placement.CanRender())
                        {
                            color0 = "<color=#FF0000>";
                        }
                        else if (placement.mainAdContent == placement.currentContent)
                        {
                            color0 = "<color=#00FF00>";
                        }
                        else
                        {
                            color0 = "<color=#FFFF00>";
                        }

                        color1 = "</color>";
                    }

                    // "." stands for a null slot; main shows logId and allowOverride of mainAdContent.
                    BeldenixDiagnosticLog.Info("PLACEMENTS", color0 + "Active Placement (internalId=" + placement.internalId +
                              " main=" + ((placement.mainAdContent != null) ? (string.Empty + placement.mainAdContent.logId + "/" + placement.mainAdContent.allowOverride) : ".") +
                              " override=" + ((placement.overrideAdContent != null) ? (string.Empty + placement.overrideAdContent.logId) : ".") +
                              " resolved=" + ((placement.currentContent != null) ? (string.Empty + placement.currentContent.logId) : ".") +
                              " format=" + BeldenixAdFormat.GetAdFormatCode(placement.adFormat.id) +
                              " channel=" + placement.adChannelNumber +
                              " texture=" + (placement.displayedTexture != null) +
                              " renderer=" + placement.CanRender() +
                              ")" + color1);
                }
                else
                {
                    BeldenixDiagnosticLog.Info("PLACEMENTS", "- null -");
                }
            }
        }

        /* compute number of ad contents in pool, and register/deregister ad contents */
        private void UpdatePoolSizes()
        {
            /* check only every 1 second */
            if (Time.unscaledTime - lastPoolCheckTime < 1f)
            {
                return;
            }
            
            /* clear cache */
            lastPoolCheckTime = Time.unscaledTime;
            // The cached per-format maxima are dropped here, so every format below is measured
            // against the current placements.
            ClearCache();

            if (BeldenixDiagnosticLog.IsEnabled)
            {
                BeldenixDiagnosticLog.Info("POOL", "Recompute max active ad contents by format");
            }

            List<BeldenixAdContent> deleted = null;
            // Priorities are refreshed before the shrink sort, which also drops the per-use
            // decrements left by the last override pass.
            ComputePriorities();
            foreach (string format in adContentsByFormat.Keys)
            {
                /* number of ad contents of this format currently in pool */
                int numContents = (adContentsByFormat[format] != null) ? adContentsByFormat[format].Count : 0;

                /* computed max number of active ad contents for this format */
                int maxNumContents = GetMaxActiveAdContents(format);

                /* shrink pool when above its current limit */
                if (formatContainers.ContainsKey(format) && formatContainers[format].GetMax() <= numContents)
                {
                    // Shrinking needs both: more contents than GetMax() and a computed max not above
                    // it. E.g. GetMax()=3, 5 contents, computed max 2: the two lowest-priority
                    // contents are removed.
                    int explicitMaxNumContentsForFormat = formatContainers[format].GetMax();
                    if (numContents > explicitMaxNumContentsForFormat && maxNumContents <= explicitMaxNumContentsForFormat)
                    {
                        /* sort to keep used ad contents (and kill unused ones) */
                        Comparisons.SortByPriority(adContentsByFormat[format]);
                                
                        /* remove unused ad contents */
                        while (numContents > explicitMaxNumContentsForFormat)
                        {
                            /* delete unused ad content */
                            BeldenixAdContent adContent = adContentsByFormat[format][numContents - 1];
                            // The list is sorted highest priority first, so removing from the end drops
                            // the lowest-priority content.
                            adContentsByFormat[format].RemoveAt(numContents - 1);
                            numContents--;

                            /* need to unload? */
                            if (adContent != null)
                            {
                                /* add to list */
                                if (deleted == null)
                                {
                                    deleted = new List<BeldenixAdContent>();
                                }

                                // Collected here and handed to RemoveContent only after every format has
                                // been processed.
                                deleted.Add(adContent);

                                /* remove all references */
                                foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
                                {
                                    if (placement != null)
                                    {
                                        if (placement.mainAdContent == adContent)
                                        {
                                            // Setting PoolSyncNeeded makes the next SyncPlacements reassign
                                            // these placements; in Sync that happens right after
                                            // this method returns.
                                            BeldenixPlacement.PoolSyncNeeded = true;
                                            // mainUseCount drops once for each placement that held this
                                            // content as mainAdContent.
                                            adContent.mainUseCount--;
                                            placement.mainAdContent = null;
                                        }

                                        if (placement.overrideAdContent == adContent)
                                        {
                                            BeldenixPlacement.PoolSyncNeeded = true;
                                            placement.overrideAdContent = null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // A format seen for the first time gets a container sized to its computed max.
                if (!formatContainers.ContainsKey(format))
                {
                    formatContainers[format] = new MinMaxRingBuffer(BeldenixSDK.PoolUnusedContentTtl);
                    formatContainers[format].Fill(maxNumContents);
                } 
                else
                {
                    if (maxNumContents > formatContainers[format].GetMin())
                    {
                        /* release overused ad contents before growing */
                        ReleaseOverusedAdContents(format, maxNumContents);
                        // Over-shared main contents are released first, so the placements they
                        // free are spread across the larger pool on reassignment.
                        formatContainers[format].Fill(maxNumContents);
                    }
                    else
                    {
                        // Taken when the computed max does not exceed GetMin(), including when it
                        // shrinks.
                        formatContainers[format].Add(maxNumContents);
                    }
                }

                if (BeldenixDiagnosticLog.IsEnabled)
                {
                    string log = BeldenixAdFormat.GetAdFormatCode(format) + "[";
                    foreach (int recentMax in formatContainers[format].values)
                    {
                        log = log + " " + recentMax + " ";
                    }

                    log += "]";
                    
                    BeldenixDiagnosticLog.Info("POOL", log);
                }
            }

            /* need to remove ad contents from sdk */
            if (deleted != null)
            {
                foreach (var removedAdContent in deleted)
                {
                    if (BeldenixDiagnosticLog.IsEnabled)
                    {
                        BeldenixDiagnosticLog.Info("POOL", "Remove ad content");
                    }
                    
                    BeldenixSDK.ContentManager.RemoveContent(removedAdContent);
                }
            }
        }

        /* release main ad contents that are shared by too many placements */
        private void ReleaseOverusedAdContents(string format, int maxNumContents)
        {
            /* no check needed if zero ad content allowed */
            if (maxNumContents <= 0)
            {
                // Zero or negative max means nothing to balance, and it keeps the division below
                // off zero.
                return;
            }
            
            /* find number of placements using ad contents of requested format */
            int n = 0;
            // Counts placements in the full registry whose mainAdContent belongs to this format.
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                if (placement != null && placement.mainAdContent != null && placement.mainAdContent.adFormat != null && placement.mainAdContent.adFormat.id == format)
                {
                    n++;
                }
            }

            /* found some placements using ad contents of this format: check if we need to remove ad content */
            if (n > 0)
            {
                /* compute number of ad contents */
                int comp = Mathf.FloorToInt((float) n / maxNumContents);
                
                /* check placements and remove ad content that are not safe */
                foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
                {
                    // comp is the fair share per content: n=7 holders and max 3 gives
                    // floor(7/3)=2.
                    if (placement != null && placement.mainAdContent != null && placement.mainAdContent.adFormat != null && placement.mainAdContent.adFormat.id == format)
                    {
                        // mainUseCount drops with each release, so releasing stops once it reaches comp.
                        // With comp=2, content held by 4 loses its first two holders in registry
                        // order and keeps the other two.
                        if (placement.mainAdContent.mainUseCount > comp)
                        {
                            BeldenixPlacement.PoolSyncNeeded = true;
                            placement.mainAdContent.mainUseCount--;
                            placement.mainAdContent = null;
                        }
                    }
                }
            }
        }

        /* ensure ad content references are up-to-date */
        private void SyncPlacements()
        {
            // Runs only after something set PoolSyncNeeded. The steps run in a fixed order: list and sort
            // placements, clear cached maxima, assign main contents, refresh priorities, assign
            // overrides. Maxima depend on the listed placements, and overrides read the
            // priorities.
            if (BeldenixPlacement.PoolSyncNeeded)
            {
                // Cleared before the work, so a flag raised during this pass triggers another sync
                // later.
                BeldenixPlacement.PoolSyncNeeded = false;

                /* re-list */
                ListPlacements();

                /* check ad contents by channel number */
                ClearCache();

                /* set main ad content (follow placement order) */
                AssignMainAdContents();

                /* re-compute priorities */
                ComputePriorities();

                /* select override ad content (high-low priority sorting) */
                AssignOverrideAdContents();

                if (BeldenixDiagnosticLog.IsEnabled)
                {
                    BeldenixDiagnosticLog.Info("POOL", "Sync placements (all=" + BeldenixPlacement.EnabledPlacements.Count + " ordered=" +
                               orderedPlacements.Count + " maxActive=" + BeldenixSDK.MaxActiveAdContents + ")");
                }

                // Only placements whose registered is set are refreshed, in the sorted order.
                foreach (BeldenixPlacement placement in orderedPlacements)
                {
                    if (placement != null && placement.registered)
                    {
                        if ((placement.UseAdContentPool && BeldenixSDK.AdContentPoolMode != OverrideMode.None) ||
                            BeldenixSDK.AdContentPoolMode == OverrideMode.Force)
                        {
                            if (placement.IsEligibleForPool() && placement.adFormat != null && !placement.adFormat.IsAudio())
                            {
                                /* refresh placement */
                                placement.RefreshContent();
                            }
                        }
                    }
                }
            }
        }

        /* list placements managed by pool and sort them in a way that is independant of registration order */
        private void ListPlacements()
        {
            /* clear */
            orderedPlacements.Clear();
            
            /* filter placements managed by pool */
            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                if (placement != null)
                {
                    // A placement is pooled when UseAdContentPool is set and AdContentPoolMode is not None, or
                    // when AdContentPoolMode is Force. It also needs IsEligibleForPool() and a non-audio format.
                    if ((placement.UseAdContentPool && BeldenixSDK.AdContentPoolMode != OverrideMode.None) || BeldenixSDK.AdContentPoolMode == OverrideMode.Force)
                    {
                        if (placement.IsEligibleForPool() && placement.adFormat != null && !placement.adFormat.IsAudio())
                        {
                            orderedPlacements.Add(placement);
                        }
                    }
                }
            }

            /* sort placements so we are independant of registration order */
            SortPlacements();
        }

        /* sort placements in stable way from our world pointers (and rotation) */
        private void SortPlacements()
        {
            // Both assignment passes and the channel de-duplication in GetMaxActiveAdContents walk
            // orderedPlacements in this order, so it decides which placement creates content and
            // which reuses it.
            PlacementSorter.SortByWorldPosition(orderedPlacements, new Vector3(0f,0f,0f));
        }

        /* assign ad contents to placements */
        private void AssignMainAdContents()
        {
            /* reset references */
            ResetChannels();
            
            /* assign ad content with a channel number to existing ad contents and create additional ad contents (main/aux) */
            AssignMainAdContentsPass(0);
            // Pass 0 handles placements with a channel, pass 1 those without. Channel bindings are
            // therefore settled before unchanneled placements take contents. ResetChannels first
            // clears bindings left by the override pass.
            AssignMainAdContentsPass(1);
        }

        /* main ad contents: following sorted placement order to make sure we have a stable logic */
        private void AssignMainAdContentsPass(int pass)
        {
            for (int placementIndex = 0; placementIndex < orderedPlacements.Count; placementIndex++)
            {
                BeldenixPlacement placement = orderedPlacements[placementIndex];
                if (placement == null)
                {
                    continue;
                }
                
                /* first pass on main ad contents */
                if (placement.mainAdContent == null)
                {
                    /* get adContent for channel */
                    if (placement.adFormat == null)
                    {
                        BeldenixDebug.LogWarning("Pool: cannot process placement with missing ad format.");
                        continue;
                    }

                    string format = placement.adFormat.GetId();
                    if (format == null)
                    {
                        BeldenixDebug.LogWarning("Pool: cannot process placement with missing ad format id.");
                        continue;
                    }

                        
                    BeldenixPoolAdContentContainer container = GetChannel(placement);
                    // GetChannel returns null when adChannelNumber is 0 or below, which is what
                    // splits the two passes.
                    if (pass == 0 && container == null)
                    {
                        continue;
                    }

                    if (pass == 1 && container != null)
                    {
                        continue;
                    }

                    // The first placement on a channel decides its content; later placements on
                    // that channel share it and add to its mainUseCount.
                    if (container != null && container.assigned)
                    {
                        /* assigned to this channel in main loop */
                        placement.mainAdContent = container.mainAdContent;
                        container.mainAdContent.mainUseCount++;
                        continue;
                    }
                        

                    /* max number of ad contents */
                    int maxNumContents = GetMaxActiveAdContents(format, true);
                    // Clamped so every placement gets content even when an explicit max of 0 is
                    // configured. forceCompute makes a cached 0 be recomputed.
                    if (maxNumContents < 1)
                    {
                        if (BeldenixDiagnosticLog.IsEnabled)
                        {
                            BeldenixDiagnosticLog.Info("POOL", "Max ad content by format (" + format + ") is equal or lower to 0: " + maxNumContents + "; using 1 instead.");
                        }
                        maxNumContents = 1;
                    }

                    if (!formatContainers.ContainsKey(format))
                    {
                        formatContainers[format] = new MinMaxRingBuffer(BeldenixSDK.PoolUnusedContentTtl);
                        formatContainers[format].Fill(maxNumContents);
                    }
                    else
                    {
                        // Here the container only grows; shrinking is left to UpdatePoolSizes.
                        if (maxNumContents > formatContainers[format].GetMin())
                        {
                            formatContainers[format].Fill(maxNumContents);
                        }
                    }

                    /* still no main ad content */
                    if (placement.mainAdContent == null)
                    {
                        /* list ad contents */
                        List<BeldenixAdContent> formatContainer = GetAdContents(format);

                        /* create new ad content if total number of ad content for format is below threshold */
                        if (formatContainer.Count < maxNumContents)
                        {
                            if (BeldenixDiagnosticLog.IsEnabled)
                            {
                                BeldenixDiagnosticLog.Info("POOL", "Create new ad content #" + (formatContainer.Count + 1) + " for format " +
                                               placement.adFormat);
                            }

                            // New content starts with mainUseCount at 1 for this placement.
                            BeldenixAdContent newAdContent =
                                BeldenixSDK.ContentManager.CreateContent(null, null, format, -1, true);
                            // The list exists because GetAdContents just created it if missing.
                            adContentsByFormat[format].Add(newAdContent);
                            newAdContent.mainUseCount = 1;
                            placement.mainAdContent = newAdContent;
                        }
                        else
                        {
                            /* find least used ad content */
                            int nRef = 999999999;
                            int bestIndex = -1;

                            BeldenixAdContent best = null;
                            int index = 0;
                            foreach (BeldenixAdContent tmp in formatContainer)
                            {
                                if (tmp != null)
                                {
                                    int tmpNRef = tmp.mainUseCount;
                                    if (tmpNRef < nRef)
                                    {
                                        best = tmp;
                                        nRef = tmpNRef;
                                        bestIndex = index;
                                    }
                                }

                                index++;
                            }

                            if (best != null)
                            {
                                /* reuse ad content */
                                if (BeldenixDiagnosticLog.IsEnabled)
                                {
                                    BeldenixDiagnosticLog.Info("POOL", "Reuse ad content #" + (bestIndex + 1) + " for format " +
                                                   placement.adFormat);
                                }

                                // Same as incrementing mainUseCount, since nRef holds its current value.
                                best.mainUseCount = nRef + 1;
                                placement.mainAdContent = best;
                            }
                            else
                            {
                                // Reached only when every entry in the format list is null.
                                BeldenixDebug.LogError("Failed to resolve best ad content for format " +
                                                     format + " (pass=" + pass + " maxAdContentsByFormat=" + maxNumContents + ")");
                            }
                        }
                        
                    }

                    /* legacy: assign to channel */
                    if (container != null)
                    {
                        // Binding the channel lets later placements on it take the shared-content
                        // branch above.
                        container.mainAdContent = placement.mainAdContent;
                        container.assigned = true;
                    }
                }
                else
                {
                    /* for main loop only */
                    if (pass == 0)
                    {
                        /* check channel is bound to same ad content */
                        /* get adContent for channel */
                        if (placement.adFormat == null)
                        {
                            BeldenixDebug.LogWarning("Pool: cannot process placement with missing ad format (channel with main ad content already defined).");
                            continue;
                        }

                        string format = placement.adFormat.GetId();
                        if (format == null)
                        {
                            BeldenixDebug.LogWarning("Pool: cannot process placement with missing ad format id (channel with main ad content already defined).");
                            continue;
                        }
                        
                        /* get channel */
                        BeldenixPoolAdContentContainer container = GetChannel(placement);
                        // Pass 0 only: a placement that keeps its mainAdContent binds its channel to it, so
                        // later placements on that channel share it instead of taking new content.
                        if (container != null)
                        {
                            container.mainAdContent = placement.mainAdContent;
                            container.assigned = true;
                        }
                    }
                }
            }
        }

        /* re-compute priorities to have the most relevant ad contents to be reassigned to main placements */
        private void ComputePriorities()
        {
            foreach (string format in adContentsByFormat.Keys)
            {
                foreach (BeldenixAdContent adContent in adContentsByFormat[format])
                {
                    // Three tiers: +10000 when IsLoaded is set and isLoading is not, 0 when both are set,
                    // -10000 when IsLoaded is not set. Override choice depends on the sign and on
                    // relative values, and the 1-per-use decrements stay within a tier until 10000
                    // uses.
                    float priority = 0f;
                    if (adContent.IsLoaded)
                    {
                        if (!adContent.isLoading)
                        {
                            priority += 10000;
                        }
                    }
                    else
                    {
                        priority -= 10000;
                    }

                    // Overwriting resets the decrements made by the previous override pass.
                    adContent.priority = priority;
                }
            }
        }

        /* replacement ad contents: high-low sorting for most relevant placements */
        private void AssignOverrideAdContents()
        {
            /* reset references */
            ResetChannels();
            
            /* assign override ad contents to placements with a channel number first, then to the others */
            AssignOverrideAdContentsPass(0);
            // Same pass order as the main assignment: channel placements first, so their shared
            // override is fixed before the others choose.
            AssignOverrideAdContentsPass(1);
        }

        /* replacement ad contents: high-low sorting for most relevant placements */
        private void AssignOverrideAdContentsPass(int pass)
        {
            for (int placementIndex = 0; placementIndex < orderedPlacements.Count; placementIndex++)
            {
                BeldenixPlacement placement = orderedPlacements[placementIndex];
                if (placement == null)
                {
                    continue;
                }
                
                /* only placements with a main ad content */
                if (placement.mainAdContent != null)
                {
                    /* assign replacement if a larger ad content can be found */
                    if (placement.adFormat == null)
                    {
                        continue;
                    }

                    string format = placement.adFormat.GetId();
                    if (format == null)
                    {
                        continue;
                    }
                    
                    BeldenixPoolAdContentContainer container = GetChannel(placement);
                    if (pass == 0 && container == null)
                    {
                        continue;
                    }

                    if (pass == 1 && container != null)
                    {
                        continue;
                    }

                    if (container != null && container.assigned)
                    {
                        /* replacement already defined in previous loop */
                        placement.overrideAdContent = container.overrideAdContent;
                        if (placement.overrideAdContent != null)
                        {
                            // A placement sharing a channel override also counts as one use,
                            // lowering that content's priority again.
                            placement.overrideAdContent.priority--;
                        }
                        continue;
                    }

                    /* lookup the most relevant ad content for override */
                    /* note: channel can have no override (if null) */
                    if (placement.mainAdContent.allowOverride)
                    {
                        /* negative priority indicates unsafe pool */
                        float priority = placement.mainAdContent.priority;
                        // An override is sought only when mainAdContent.allowOverride is set and the main content
                        // sits in the negative tier.
                        if (priority < 0)
                        {
                            // Sentinel below every tier, so any content can win.
                            float maxPriority = -1000000000f;
                            BeldenixAdContent bestContent = null;

                            /* lookup */
                            foreach (BeldenixAdContent tmp in adContentsByFormat[format])
                            {
                                // Strict >, so the first of equal priorities wins. With A and B
                                // both at 10000, the first placement takes A (now 9999), the next
                                // takes B, the third A again.
                                if (tmp.priority > maxPriority)
                                {
                                    maxPriority = tmp.priority;
                                    bestContent = tmp;
                                }
                            }

                            /* assign replacement if required */
                            if (placement.mainAdContent != bestContent)
                            {
                                // When the best candidate is the main content itself, no override
                                // is set.
                                placement.overrideAdContent = bestContent;
                                if (bestContent != null)
                                {
                                    bestContent.priority--;
                                }
                            }
                            else
                            {
                                placement.overrideAdContent = null;
                            }
                        }
                        else
                        {
                            placement.overrideAdContent = null;
                        }
                    }
                    else
                    {
                        placement.overrideAdContent = null;
                    }

                    /* legacy: assign to channel */
                    if (container != null)
                    {
                        container.overrideAdContent = placement.overrideAdContent;
                        container.assigned = true;
                    }
                }
            }
        }

        /* reset reference */
        private void ResetChannels()
        {
            foreach (Dictionary<int, BeldenixPoolAdContentContainer> channels in channelsByFormat.Values)
            {
                foreach (BeldenixPoolAdContentContainer container in channels.Values)
                {
                    // Only the flag is cleared; mainAdContent and overrideAdContent stay until the
                    // channel is bound again.
                    container.assigned = false;
                }
            }
        }

        /* lookup ad content channel from placement */
        private BeldenixPoolAdContentContainer GetChannel(BeldenixPlacement placement)
        {
            // Channel numbers 0 and below mean no channel. Containers are created lazily per
            // format and channel and never removed.
            if (placement.adChannelNumber > 0 && placement.adFormat != null)
            {
                string format = placement.adFormat.GetId();
                if (format != null)
                {
                    if (!channelsByFormat.ContainsKey(format))
                    {
                        channelsByFormat[format] = new Dictionary<int, BeldenixPoolAdContentContainer>();
                    }

                    Dictionary<int, BeldenixPoolAdContentContainer> channels = channelsByFormat[format];
                        
                    if (!channels.ContainsKey(placement.adChannelNumber))
                    {
                        channels[placement.adChannelNumber] = new BeldenixPoolAdContentContainer(format, placement.adChannelNumber);
                    }

                    return channels[placement.adChannelNumber];
                }
            }

            return null;
        }

        /* lookup ad contents by format */
        private List<BeldenixAdContent> GetAdContents(string format)
        {
            List<BeldenixAdContent> container = null;
            if (adContentsByFormat.ContainsKey(format))
            {
                container = adContentsByFormat[format];
            }
            else
            {
                // An empty list is registered, so callers may add through
                // adContentsByFormat[format] afterwards.
                container = new List<BeldenixAdContent>();
                adContentsByFormat[format] = container;
            }

            return container;
        }

        /* compute number of registered placements per adFormat */
        private int CountRegisteredPlacements(string format)
        {
            int ret = 0;
            // Counts from the full registry. Each placement without a channel counts once, and
            // each channel number counts once modulo 32. E.g. channels 3, 3, 0, 0 give 3, and
            // channels 1 and 33 count once.
            bool[] usedChannels = new bool[32];
                
            for (int i = 0; i < 32; i++)
            {
                usedChannels[i] = false;
            }

            foreach (BeldenixPlacement placement in BeldenixPlacement.EnabledPlacements)
            {
                if (placement != null)
                {
                    if ((placement.UseAdContentPool && BeldenixSDK.AdContentPoolMode != OverrideMode.None) ||
                        BeldenixSDK.AdContentPoolMode == OverrideMode.Force)
                    {
                        /* count only placements that are using pools */
                        if (placement.IsEligibleForPool() && placement.adFormat != null && placement.adFormat.id == format)
                        {
                            /* count per ad channel */
                            if (placement.adChannelNumber < 1)
                            {
                                ret++;
                            }
                            else
                            {
                                if (!usedChannels[placement.adChannelNumber % 32])
                                {
                                    ret++;
                                    usedChannels[placement.adChannelNumber % 32] = true;
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /* compute real max number of allowed ad contents (must be >= 0) */
        private int GetMaxActiveAdContents(string format, bool forceCompute = false)
        {
            /* explicit max ad content has priority over computed values */
            int ret = 0;
            // An explicit per-format value wins. It is clamped to 0 or more, returned without the
            // placement cap, and not cached.
            if (BeldenixSDK.ExplicitMaxActiveAdContentsByFormat.ContainsKey(format))
            {
                ret = BeldenixSDK.ExplicitMaxActiveAdContentsByFormat[format];
                if (ret < 0)
                {
                    BeldenixDebug.LogWarning("Invalid explicitMaxActiveAdContentsByFormat[" + format + "] (" + ret + "). Using 0 instead! (global=" + BeldenixSDK.MaxActiveAdContents + ")");
                    ret = 0;
                }

                return ret;
            }

            /* check value previously computed */
            if (maxActiveAdContentsByFormat.ContainsKey(format))
            {
                ret = maxActiveAdContentsByFormat[format];
                if (ret < 0)
                {
                    BeldenixDebug.LogWarning("Invalid maxActiveAdContentsByFormat[" + format + "] (" + ret + "). Using 0 instead! (global=" + BeldenixSDK.MaxActiveAdContents + ")");
                    ret = 0;
                }

                // A cached 0 is recomputed only when forceCompute is set; any positive cached
                // value is returned as is.
                if (ret > 0 || !forceCompute)
                {
                    return ret;
                }
            }

            /* compute max number of active ad contents per format (count channels only once) */
            int n = 0;
            int fn = 0;
            for (int placementIndex = 0; placementIndex < orderedPlacements.Count; placementIndex++)
            {
                BeldenixPlacement placement = orderedPlacements[placementIndex];
                if (placement == null)
                {
                    continue;
                }
                
                if (placement.adFormat == null)
                {
                    continue;
                }
                
                string found = placement.adFormat.GetId();
                if (found == null)
                {
                    continue;
                }

                int foundChannel = placement.adChannelNumber;
                bool alreadyHasChannel = false;
                // A channel number already seen on an earlier placement, of any format, is not
                // counted again.
                if (foundChannel > 0)
                {
                    for (int included = 0; included < placementIndex; included++)
                    {
                        BeldenixPlacement p = orderedPlacements[included];
                        if (p != null && p.adChannelNumber == foundChannel)
                        {
                            /* not counted */
                            alreadyHasChannel = true;
                            break;
                        }
                    }
                }

                /* count */
                if (!alreadyHasChannel)
                {
                    n++;
                }

                // fn counts this format's placements, n counts all formats, both under the same
                // channel de-duplication.
                if (format == found && !alreadyHasChannel)
                {
                    fn++;
                }
            }

            ret = 0;
            // Stays 0 when the format has no placements in orderedPlacements.
            if (n > 0 && fn > 0)
            {
                // The MaxActiveAdContents total is split by share of placements: fn=2, n=5, MaxActiveAdContents=8 gives
                // round(3.2)=3. A share rounding to 0 is raised to 1.
                ret = Mathf.RoundToInt((float) fn * BeldenixSDK.MaxActiveAdContents / n);
                if (ret < 1)
                {
                    ret = 1;
                }
            }
            
            if (ret < 0)
            {
                BeldenixDebug.LogWarning("Invalid computed maxActiveAdContentsByFormat[" + format + "] (" + ret +
                                   "). Using 0 instead! (n(format)=" + fn + " n(all)=" + n + " global=" + BeldenixSDK.MaxActiveAdContents + ")");
                ret = 0;
            }

            /* cap by number of registered placements */
            if (ret > 0)
            {
                int nRegisteredPlacements = CountRegisteredPlacements(format);
                // Capped by registered placements, but a count of 0 leaves ret unchanged. E.g. ret
                // 3 with 2 registered gives 2.
                if (nRegisteredPlacements < ret && nRegisteredPlacements >= 1)
                {
                    ret = nRegisteredPlacements;
                }
            }

            /* save between frames */
            maxActiveAdContentsByFormat[format] = ret;
            
            // Cached until the next ClearCache, which also applies to the other pool instances.
            return ret;
        }

        /* clear cache */
        private void ClearCache()
        {
            // The dictionary is static, so this clears the cache for every pool instance.
            maxActiveAdContentsByFormat.Clear();
        }
    }
    
    /*
     * legacy
     */
    internal class BeldenixPoolAdContentContainer
    {
        /// <summary>
        /// One per format and channel number. assigned marks it bound during the current pass and
        /// is reset by ResetChannels.
        /// </summary>
        internal string adFormatId;
        internal BeldenixAdContent mainAdContent;
        internal BeldenixAdContent overrideAdContent;
        internal bool assigned = false;
        internal int adChannelNumber = -1;

        public BeldenixPoolAdContentContainer(string adFormatId, int adChannelNumber)
        {
            this.adFormatId = adFormatId;
            this.adChannelNumber = adChannelNumber;
        }
    }
    
}
