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
        private Dictionary<string, List<T3c8711f_3>> adContentsByFormat = new Dictionary<string, List<T3c8711f_3>>();
        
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
        internal T3c8711f_3 GetEffectiveAdContent(BeldenixPlacement placement)
        {
            /* update placements */
            SyncPlacements();
            
            /* check override first */
            if (placement.F295 != null)
            {
                // SyncPlacements runs first, so the result reflects releases made since the last
                // call. F295 takes precedence over F294; null when neither is set.
                return placement.F295;
            }
            
            /* fallback to main ad content */
            return placement.F294;
        }

        /* indicates whether we are managing ads with given adContent by pool system */
        internal bool IsManagedByPool(T3c8711f_3 adContent)
        {
            // F384 set to None turns pooling off for everything; Force applies it to every
            // placement whatever UseAdContentPool says.
            if (adContent == null || BeldenixSDK.F384 == OverrideMode.None)
            {
                return false;
            }

            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                if (placement.UseAdContentPool || BeldenixSDK.F384 == OverrideMode.Force)
                {
                    if (placement.F294 == adContent)
                    {
                        return true;
                    }

                    if (placement.F295 == adContent)
                    {
                        return true;
                    }
                }
            }

            // Only contents held as F294 or F295 by a pooled placement count, so content sitting
            // in a format list without any holder reports false.
            return false;
        }

        /* delete all references to this adContent */
        internal void RemoveAdContent(T3c8711f_3 adContent)
        {
            /* remove from ad content lists */
            foreach (List<T3c8711f_3> container in adContentsByFormat.Values)
            {
                container.Remove(adContent);
            }

            // Iterating a copy keeps the loop valid if F293 changes while M313 stops a
            // channel.
            List<BeldenixPlacement> placements = new List<BeldenixPlacement>();
            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                placements.Add(placement);
            }
            
            // M313 is called while F280 still matches, before F294 and F295 are cleared.
            foreach (BeldenixPlacement placement in placements)
            {
                /* remove all references to requested ad content */
                if (placement.F280 == adContent)
                {
                    /* stop channel */
                    placement.M313();
                }

                if (placement.F294 == adContent)
                {
                    placement.F294 = null;
                }

                if (placement.F295 == adContent)
                {
                    placement.F295 = null;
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
            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                if (placement != null)
                {
                    if ((placement.UseAdContentPool && BeldenixSDK.F384 != OverrideMode.None) || BeldenixSDK.F384 == OverrideMode.Force)
                    {
                        if (placement.M306() && placement.adFormat != null && !placement.adFormat.IsAudio())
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
                    // Color tags are added only in the editor. Red means F292 is null or M334() is
                    // false, green means F294 equals F280, yellow covers the rest.
                    if (Application.isEditor)
                    {
                        if (placement.F292 == null || !placement.M334())
                        {
                            color0 = "<color=#FF0000>";
                        }
                        else if (placement.F294 == placement.F280)
                        {
                            color0 = "<color=#00FF00>";
                        }
                        else
                        {
                            color0 = "<color=#FFFF00>";
                        }

                        color1 = "</color>";
                    }

                    // "." stands for a null slot; main shows F73 and F70 of F294.
                    BeldenixDiagnosticLog.Info("PLACEMENTS", color0 + "Active Placement (internalId=" + placement.F272 +
                              " main=" + ((placement.F294 != null) ? (string.Empty + placement.F294.F73 + "/" + placement.F294.F70) : ".") +
                              " override=" + ((placement.F295 != null) ? (string.Empty + placement.F295.F73) : ".") +
                              " resolved=" + ((placement.F280 != null) ? (string.Empty + placement.F280.F73) : ".") +
                              " format=" + BeldenixAdFormat.GetAdFormatCode(placement.adFormat.id) +
                              " channel=" + placement.adChannelNumber +
                              " texture=" + (placement.F292 != null) +
                              " renderer=" + placement.M334() +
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

            List<T3c8711f_3> deleted = null;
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
                            T3c8711f_3 adContent = adContentsByFormat[format][numContents - 1];
                            // The list is sorted highest F71 first, so removing from the end drops
                            // the lowest-priority content.
                            adContentsByFormat[format].RemoveAt(numContents - 1);
                            numContents--;

                            /* need to unload? */
                            if (adContent != null)
                            {
                                /* add to list */
                                if (deleted == null)
                                {
                                    deleted = new List<T3c8711f_3>();
                                }

                                // Collected here and handed to M109 only after every format has
                                // been processed.
                                deleted.Add(adContent);

                                /* remove all references */
                                foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
                                {
                                    if (placement != null)
                                    {
                                        if (placement.F294 == adContent)
                                        {
                                            // Setting F296 makes the next SyncPlacements reassign
                                            // these placements; in Sync that happens right after
                                            // this method returns.
                                            BeldenixPlacement.F296 = true;
                                            // F72 drops once for each placement that held this
                                            // content as F294.
                                            adContent.F72--;
                                            placement.F294 = null;
                                        }

                                        if (placement.F295 == adContent)
                                        {
                                            BeldenixPlacement.F296 = true;
                                            placement.F295 = null;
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
                    formatContainers[format] = new MinMaxRingBuffer(BeldenixSDK.F380);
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
                    foreach (int useOurAdItemImage in formatContainers[format].values)
                    {
                        log = log + " " + useOurAdItemImage + " ";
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
                    
                    BeldenixSDK.P26.M109(removedAdContent);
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
            // Counts placements in the full registry whose F294 belongs to this format.
            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                if (placement != null && placement.F294 != null && placement.F294.F46 != null && placement.F294.F46.id == format)
                {
                    n++;
                }
            }

            /* found some placements using ad contents of this format: check if we need to remove ad content */
            if (n > 0)
            {
                /* compute number of ad contents */
                int comp = Mathf.FloorToInt((float) n / (float) maxNumContents);
                
                /* check placements and remove ad content that are not safe */
                foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
                {
                    // comp is the fair share per content: n=7 holders and max 3 gives
                    // floor(7/3)=2.
                    if (placement != null && placement.F294 != null && placement.F294.F46 != null && placement.F294.F46.id == format)
                    {
                        // F72 drops with each release, so releasing stops once it reaches comp.
                        // With comp=2, content held by 4 loses its first two holders in registry
                        // order and keeps the other two.
                        if (placement.F294.F72 > comp)
                        {
                            BeldenixPlacement.F296 = true;
                            placement.F294.F72--;
                            placement.F294 = null;
                        }
                    }
                }
            }
        }

        /* ensure ad content references are up-to-date */
        private void SyncPlacements()
        {
            // Runs only after something set F296. The steps run in a fixed order: list and sort
            // placements, clear cached maxima, assign main contents, refresh priorities, assign
            // overrides. Maxima depend on the listed placements, and overrides read the
            // priorities.
            if (BeldenixPlacement.F296)
            {
                // Cleared before the work, so a flag raised during this pass triggers another sync
                // later.
                BeldenixPlacement.F296 = false;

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
                    BeldenixDiagnosticLog.Info("POOL", "Sync placements (all=" + BeldenixPlacement.F293.Count + " ordered=" +
                               orderedPlacements.Count + " maxActive=" + BeldenixSDK.P34 + ")");
                }

                // Only placements whose F282 is set are refreshed, in the sorted order.
                foreach (BeldenixPlacement placement in orderedPlacements)
                {
                    if (placement != null && placement.F282)
                    {
                        if ((placement.UseAdContentPool && BeldenixSDK.F384 != OverrideMode.None) ||
                            BeldenixSDK.F384 == OverrideMode.Force)
                        {
                            if (placement.M306() && placement.adFormat != null && !placement.adFormat.IsAudio())
                            {
                                /* refresh placement */
                                placement.M312();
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
            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                if (placement != null)
                {
                    // A placement is pooled when UseAdContentPool is set and F384 is not None, or
                    // when F384 is Force. It also needs M306() and a non-audio format.
                    if ((placement.UseAdContentPool && BeldenixSDK.F384 != OverrideMode.None) || BeldenixSDK.F384 == OverrideMode.Force)
                    {
                        if (placement.M306() && placement.adFormat != null && !placement.adFormat.IsAudio())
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
                if (placement.F294 == null)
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
                    // that channel share it and add to its F72.
                    if (container != null && container.assigned)
                    {
                        /* assigned to this channel in main loop */
                        placement.F294 = container.mainAdContent;
                        container.mainAdContent.F72++;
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
                        formatContainers[format] = new MinMaxRingBuffer(BeldenixSDK.F380);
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
                    if (placement.F294 == null)
                    {
                        /* list ad contents */
                        List<T3c8711f_3> formatContainer = GetAdContents(format);

                        /* create new ad content if total number of ad content for format is below threshold */
                        if (formatContainer.Count < maxNumContents)
                        {
                            if (BeldenixDiagnosticLog.IsEnabled)
                            {
                                BeldenixDiagnosticLog.Info("POOL", "Create new ad content #" + (formatContainer.Count + 1) + " for format " +
                                               placement.adFormat);
                            }

                            // New content starts with F72 at 1 for this placement.
                            T3c8711f_3 movingImageContent =
                                BeldenixSDK.P26.M110(null, null, format, -1, true);
                            // The list exists because GetAdContents just created it if missing.
                            adContentsByFormat[format].Add(movingImageContent);
                            movingImageContent.F72 = 1;
                            placement.F294 = movingImageContent;
                        }
                        else
                        {
                            /* find least used ad content */
                            int nRef = 999999999;
                            int bestIndex = -1;

                            T3c8711f_3 best = null;
                            int index = 0;
                            foreach (T3c8711f_3 tmp in formatContainer)
                            {
                                if (tmp != null)
                                {
                                    int tmpNRef = tmp.F72;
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

                                // Same as incrementing F72, since nRef holds its current value.
                                best.F72 = nRef + 1;
                                placement.F294 = best;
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
                        container.mainAdContent = placement.F294;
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
                        // Pass 0 only: a placement that keeps its F294 binds its channel to it, so
                        // later placements on that channel share it instead of taking new content.
                        if (container != null)
                        {
                            container.mainAdContent = placement.F294;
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
                foreach (T3c8711f_3 adContent in adContentsByFormat[format])
                {
                    // Three tiers: +10000 when P5 is set and F68 is not, 0 when both are set,
                    // -10000 when P5 is not set. Override choice depends on the sign and on
                    // relative values, and the 1-per-use decrements stay within a tier until 10000
                    // uses.
                    float priority = 0f;
                    if (adContent.P5)
                    {
                        if (!adContent.F68)
                        {
                            priority += 10000;
                        }
                    }
                    else
                    {
                        priority -= 10000;
                    }

                    // Overwriting resets the decrements made by the previous override pass.
                    adContent.F71 = priority;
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
                if (placement.F294 != null)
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
                        placement.F295 = container.overrideAdContent;
                        if (placement.F295 != null)
                        {
                            // A placement sharing a channel override also counts as one use,
                            // lowering that content's priority again.
                            placement.F295.F71--;
                        }
                        continue;
                    }

                    /* lookup the most relevant ad content for override */
                    /* note: channel can have no override (if null) */
                    if (placement.F294.F70)
                    {
                        /* negative priority indicates unsafe pool */
                        float priority = placement.F294.F71;
                        // An override is sought only when F294.F70 is set and the main content
                        // sits in the negative tier.
                        if (priority < 0)
                        {
                            // Sentinel below every tier, so any content can win.
                            float maxPriority = -1000000000f;
                            T3c8711f_3 bestContent = null;

                            /* lookup */
                            foreach (T3c8711f_3 tmp in adContentsByFormat[format])
                            {
                                // Strict >, so the first of equal priorities wins. With A and B
                                // both at 10000, the first placement takes A (now 9999), the next
                                // takes B, the third A again.
                                if (tmp.F71 > maxPriority)
                                {
                                    maxPriority = tmp.F71;
                                    bestContent = tmp;
                                }
                            }

                            /* assign replacement if required */
                            if (placement.F294 != bestContent)
                            {
                                // When the best candidate is the main content itself, no override
                                // is set.
                                placement.F295 = bestContent;
                                if (bestContent != null)
                                {
                                    bestContent.F71--;
                                }
                            }
                            else
                            {
                                placement.F295 = null;
                            }
                        }
                        else
                        {
                            placement.F295 = null;
                        }
                    }
                    else
                    {
                        placement.F295 = null;
                    }

                    /* legacy: assign to channel */
                    if (container != null)
                    {
                        container.overrideAdContent = placement.F295;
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
        private List<T3c8711f_3> GetAdContents(string format)
        {
            List<T3c8711f_3> container = null;
            if (adContentsByFormat.ContainsKey(format))
            {
                container = adContentsByFormat[format];
            }
            else
            {
                // An empty list is registered, so callers may add through
                // adContentsByFormat[format] afterwards.
                container = new List<T3c8711f_3>();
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
            bool[] usedObj = new bool[32];
                
            for (int i = 0; i < 32; i++)
            {
                usedObj[i] = false;
            }

            foreach (BeldenixPlacement placement in BeldenixPlacement.F293)
            {
                if (placement != null)
                {
                    if ((placement.UseAdContentPool && BeldenixSDK.F384 != OverrideMode.None) ||
                        BeldenixSDK.F384 == OverrideMode.Force)
                    {
                        /* count only placements that are using pools */
                        if (placement.M306() && placement.adFormat != null && placement.adFormat.id == format)
                        {
                            /* count per ad channel */
                            if (placement.adChannelNumber < 1)
                            {
                                ret++;
                            }
                            else
                            {
                                if (!usedObj[placement.adChannelNumber % 32])
                                {
                                    ret++;
                                    usedObj[placement.adChannelNumber % 32] = true;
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
            if (BeldenixSDK.F399.ContainsKey(format))
            {
                ret = BeldenixSDK.F399[format];
                if (ret < 0)
                {
                    BeldenixDebug.LogWarning("Invalid explicitMaxActiveAdContentsByFormat[" + format + "] (" + ret + "). Using 0 instead! (global=" + BeldenixSDK.P34 + ")");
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
                    BeldenixDebug.LogWarning("Invalid maxActiveAdContentsByFormat[" + format + "] (" + ret + "). Using 0 instead! (global=" + BeldenixSDK.P34 + ")");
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
                // The P34 total is split by share of placements: fn=2, n=5, P34=8 gives
                // round(3.2)=3. A share rounding to 0 is raised to 1.
                ret = Mathf.RoundToInt((float) fn * BeldenixSDK.P34 * 1.0f / n);
                if (ret < 1)
                {
                    ret = 1;
                }
            }
            
            if (ret < 0)
            {
                BeldenixDebug.LogWarning("Invalid computed maxActiveAdContentsByFormat[" + format + "] (" + ret +
                                   "). Using 0 instead! (n(format)=" + fn + " n(all)=" + n + " global=" + BeldenixSDK.P34 + ")");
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
        internal T3c8711f_3 mainAdContent;
        internal T3c8711f_3 overrideAdContent;
        internal bool assigned = false;
        internal int adChannelNumber = -1;

        public BeldenixPoolAdContentContainer(string adFormatId, int adChannelNumber)
        {
            this.adFormatId = adFormatId;
            this.adChannelNumber = adChannelNumber;
        }
    }
    
}
