using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// Container with supplementary statics over containers which contains scene entrys.
    /// </summary>
    public static class EntryContainerTools
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(EntryContainerTools));

        #region Replace

        /// <summary>
        /// Preview the method result of replacing the first container with the second.
        /// </summary>
        /// <param name="org">The contain to replace.</param>
        /// <param name="replace">The contain to replace with.</param>
        /// <param name="added">Enumerable contains all entries which will be added.</param>
        /// <param name="removed">Enumerable contains all entries which will be removed.</param>
        /// <param name="merged">Enumerable contains all entries which will be merged and therefore keeped.</param>
        public static void PreviewReplace(this IEntryContainer org, IEntryContainer replace, out IEnumerable<ISceneEntry> added, out IEnumerable<ISceneEntry> removed, out IEnumerable<ISceneEntry> merged)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (replace == null)
                throw new ArgumentNullException("replace");

            PreviewMerge(org,replace,out added, out merged);
            // An original entry is removed when no entry of the replacement has the same property
            // and group; matching entries stay and go through the merge preview instead.
            removed = org.SceneEntrys.Where(oe => !replace.SceneEntrys.Any(re =>
                        oe.DeviceProperty.Equals(re.DeviceProperty) && oe.DeviceGroup.Equals(re.DeviceGroup))).ToList();
        }

        /// <summary>
        /// Replaces the first container with the second.
        /// </summary>
        /// <param name="org">The contain to replace.</param>
        /// <param name="replace">The contain to replace with.</param>
        public static void Replace(this IEntryContainer org, IEntryContainer replace)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (replace == null)
                throw new ArgumentNullException("replace");

            //Merge the common parts of both containers
            Merge(org,replace);
            //Remove all uncommon entrys from first container
            List<ISceneEntry> del = org.SceneEntrys.Where(oe => !replace.SceneEntrys.Any(re =>
                oe.DeviceProperty.Equals(re.DeviceProperty) && oe.DeviceGroup.Equals(re.DeviceGroup))).ToList();
            org.deleteSceneEntrys(del);
        }
        #endregion

        #region Merge

        /// <summary>
        /// Preview the method result of merging the first container with the second.
        /// </summary>
        /// <param name="org">The container original to merge.</param>
        /// <param name="merge">The container to merge with.</param>
        /// <param name="added">>Enumerable contains all entries which will be added.</param>
        /// <param name="merged">Enumerable contains all entries which will be merged and therefore keeped.</param>
        public static void PreviewMerge(IEntryContainer org, IEntryContainer merge, out IEnumerable<ISceneEntry> added, out IEnumerable<ISceneEntry> merged)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (merge == null)
                throw new ArgumentNullException("merge");

            // Start from every merge entry as "added"; each one that matches an original entry by
            // property and group is taken out, so what remains is new to the original.
            List<ISceneEntry> addedList = new List<ISceneEntry>(merge.SceneEntrys);
            List<ISceneEntry> mergedList = new List<ISceneEntry>();
            // The original entries are only read here, so the preview leaves both containers
            // unchanged.
            ReadOnlyCollection<ISceneEntry> orgEntr = org.SceneEntrys;
            //MERGING ALGORITHM
            //iterate through all entries which should be merged
            int i, j;
            for (i = 0; i < addedList.Count; i++)
            {
                //get current entry to compare
                ISceneEntry merge_entry = addedList[i];

                //iterate through all entries in the original container
                for (j = 0; j < orgEntr.Count; j++)
                {
                    //get current entry to compare
                    ISceneEntry org_entry = orgEntr[j];

                    //Check if both entrys have the same property and group
                    if (org_entry.DeviceProperty.Equals(merge_entry.DeviceProperty) && org_entry.DeviceGroup.Equals(merge_entry.DeviceGroup))
                    {
                        //Remove the entry from added list
                        addedList.RemoveAt(i);
                        // Step back so the next loop pass reads the entry that moved into slot i;
                        // without it one merge entry would be skipped after each match.
                        i--;

                        //check if both type are value scene entrys
                        if (org_entry.Type == ESceneEntryType.VALUE && merge_entry.Type == ESceneEntryType.VALUE)
                        {
                            // Two value entries: the original entry object is kept and only its
                            // value would be overwritten, so it is the original that is reported
                            // as merged.
                            mergedList.Add(org_entry);
                            break;
                        }
                        //check if the merge entry is a preset if the original is not
                        if (merge_entry.Type == ESceneEntryType.PRESET)
                        {
                            //check if the preset is the same by id
                            if (((IGUIEntryContainer)org).ID == ((IGUIEntryContainer)((IPresetEntry)merge_entry).Preset).ID && ((IGUISceneEntry)org_entry).ID == ((IPresetEntry)merge_entry).PresetEntryID)
                            {
                                //keep the org_entry instead of the merged entry
                                break;
                            }
                        }
                        //add the merged entry instead of org_entry
                        mergedList.Add(merge_entry);
                        //break loop because a merged device was found
                        break;
                    }//ENQUEUE CONDITION
                }
            }
            // Only the first original match per merge entry counts, because every matching branch
            // breaks out of the inner loop.
            merged = mergedList;
            added = addedList;
        }

        /// <summary>
        /// Merges the two containers. The second overrides the first.
        /// </summary>
        /// <param name="org">The original container which will be overriten.</param>
        /// <param name="merge">The container with the new device values.</param>
        public static void Merge(this IEntryContainer org, IEntryContainer merge)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (merge == null)
                throw new ArgumentNullException("merge");

            // Working copy of the merge entries; matched ones are removed, so the entries left
            // over at the end are the ones without a counterpart in the original.
            List<ISceneEntry> removeMergedEntrys = new List<ISceneEntry>(merge.SceneEntrys);
            //MERGING ALGORITHM
            //iterate through all entries which should be merged
            for (int i = 0; i < removeMergedEntrys.Count; i++)
            {
                //get current entry to compare
                ISceneEntry merge_entry = removeMergedEntrys[i];

                //iterate through all entries in the original container
                for (int j = 0; j < org.SceneEntrys.Count; j++)
                {
                    //get current entry to compare
                    ISceneEntry org_entry = org.SceneEntrys[j];

                    //Check if both entrys have the same property and group
                    if (org_entry.DeviceProperty.Equals(merge_entry.DeviceProperty) && org_entry.DeviceGroup.Equals(merge_entry.DeviceGroup))
                    {
                        //Remove the entry from merged lists
                        removeMergedEntrys.RemoveAt(i);
                        // Same index step-back as in the preview; the outer loop has to see the
                        // entry that slid into the removed slot.
                        i--;

                        //check if both type are value scene entrys
                        if (org_entry.Type == ESceneEntryType.VALUE && merge_entry.Type == ESceneEntryType.VALUE)
                        {
                            // The original object is reused with the new value, then deleted and
                            // added again so the container sees it as a changed entry.
                            org_entry.PropertyValue = merge_entry.PropertyValue;
                            org.deleteSceneEntry(org_entry);
                            org.addSceneEntry(org_entry);
                            break;
                        }
                        //check if the merge entry is a preset if the original is not
                        if (merge_entry.Type == ESceneEntryType.PRESET)
                        {
                            //check if the preset is the same by id
                            if (((IGUIEntryContainer)org).ID == ((IGUIEntryContainer)((IPresetEntry)merge_entry).Preset).ID && ((IGUISceneEntry)org_entry).ID == ((IPresetEntry)merge_entry).PresetEntryID)
                            {
                                //keep the org_entry instead of the merged entry
                                break;
                            }
                        }
                        //exchange the org_entry with the merge_entry by deleting the org entry
                        org.deleteSceneEntry(org_entry);
                        //add the new merged entry
                        org.addSceneEntry(merge_entry.copy());
                        //break loop because a merged device was found
                        break;
                    }//ENQUEUE CONDITION
                }
            }
            //add the rest of the merge entrys
            org.addSceneEntrys(removeMergedEntrys.Select((c) => c.copy()));
        }
        #endregion

        #region Append
        /// <summary>
        /// Preview the method result of appending the second container to the first.
        /// </summary>
        /// <param name="org">The container to append to.</param>
        /// <param name="append">The container to append with.</param>
        /// <param name="added">Enumerable contains all entries which will be added.</param>
        public static void PreviewAppend(IEntryContainer org, IEntryContainer append, out IEnumerable<ISceneEntry> added)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (append == null)
                throw new ArgumentNullException("append");

            // Only entries whose property and group pair is absent from the original are appended;
            // entries already present are never overwritten.
            List<ISceneEntry> addedList =
                append.SceneEntrys.Where(
                    me => !org.SceneEntrys.Any(
                        oe => oe.DeviceProperty.Equals(me.DeviceProperty) && oe.DeviceGroup.Equals(me.DeviceGroup))).
                    ToList();
            added = addedList;
        }

        /// <summary>
        /// Appends the second container to the first.
        /// </summary>
        /// <param name="org">The container to append to.</param>
        /// <param name="append">The container to append with.</param>
        public static void Append(this IEntryContainer org, IEntryContainer append)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (append == null)
                throw new ArgumentNullException("append");

            IEnumerable<ISceneEntry> addedList;
            PreviewAppend(org, append, out addedList);

            // Inserting in reverse order at index 0 puts the appended entries at the front in
            // their source order, e.g. A,B inserted as B then A at 0 gives A,B,...
            org.insertSceneEntrys(addedList.Reverse().Select((c) => c.copy()), 0);
        }
        #endregion

        #region Subtract

        /// <summary>
        /// Preview the method result of subtracting the second container from the first.
        /// </summary>
        /// <param name="org">The container to subtract from.</param>
        /// <param name="subtract">The container to subtract with.</param>
        /// <param name="subtracted">Enumerable contains all entries which will be subtracted.</param>
        /// <param name="changed">Enumerable containing all devicegroups which will be reducted by an included device.</param>
        public static void PreviewSubtract(this IEntryContainer org, IEntryContainer subtract, out IEnumerable<ISceneEntry> subtracted, out IEnumerable<Pair<ISceneEntry, string[]>> changed)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (subtract == null)
                throw new ArgumentNullException("subtract");

            //create list for all to be removed entrys
            List<ISceneEntry> removeList = new List<ISceneEntry>();
            //create list of changed entrys
            List<Pair<ISceneEntry, string[]>> changeList = new List<Pair<ISceneEntry, string[]>>();

            //iterate through all entrys in the original container
            foreach (ISceneEntry c_entry in org.SceneEntrys)
            {
                //get the entries to subtract with the same property
                List<ISceneEntry> group = subtract.SceneEntrys.Where(c => c.DeviceProperty.Equals(c_entry.DeviceProperty)).ToList();
                if (group.Count == 0)
                    continue;

                // An exact group match on the same property removes the whole entry.
                if (group.Any((c) => c.DeviceGroup.Equals(c_entry.DeviceGroup)))
                {
                    removeList.Add(c_entry);
                    continue;
                }

                // Partial subtraction by device only applies when the original group is temporary,
                // and only temporary subtract groups are taken into account.
                if (((IGUIDeviceGroup)c_entry.DeviceGroup).Temporary)
                {
                    group.RemoveAll(c => !((IGUIDeviceGroup)c.DeviceGroup).Temporary);
                    List<IDevice> devices = c_entry.DeviceGroup.Devices.ToList();
                    bool found = false;
                    // The loop runs backwards so that RemoveAt does not shift devices that have
                    // not been checked yet.
                    for (int i = devices.Count - 1; i >= 0; --i)
                    {
                        IDevice d = devices[i];
                        if (group.Any(c => c.DeviceGroup.Devices.Contains(d)))
                        {
                            devices.RemoveAt(i);
                            found = true;
                            continue;
                        }
                    }
                    if (found)
                    {
                        // When every device has been subtracted the entry is removed; otherwise it
                        // is listed with the IDs of the devices that remain, e.g. group {1,2,3}
                        // minus {2} gives {1,3}.
                        if (devices.Count == 0)
                            removeList.Add(c_entry);
                        else
                            changeList.Add(Pair.Create(c_entry, devices.Select((c) => c.ID).ToArray()));
                    }
                    continue;
                }
            }

            subtracted = removeList;
            changed = changeList;
        }

        /// <summary>
        /// Subtracts the second container from the first.
        /// </summary>
        /// <param name="org">The container to accept the new device values.</param>
        /// <param name="subtract">The container with the device values to subtract.</param>
        public static void Subtract(this IEntryContainer org, IEntryContainer subtract)
        {
            if (org == null)
                throw new ArgumentNullException("org");
            if (subtract == null)
                throw new ArgumentNullException("subtract");

            IEnumerable<ISceneEntry> subtracted;
            IEnumerable<Pair<ISceneEntry, string[]>> changed;
            PreviewSubtract(org, subtract, out subtracted, out changed);

            //remove all entrys which are not changed
            org.deleteSceneEntrys(subtracted);
            //change all entrys which are devicegroup reducted
            foreach (Pair<ISceneEntry, string[]> entryPair in changed)
                entryPair.Left.DeviceGroup = DeviceManager.getInstance().createSelectedDeviceGroup(entryPair.Right, Session.KERNEL_SESSION_NAME, false);
        }
        #endregion

        #region Search Entry

        /// <summary>
        /// Enumerates the indexes in this container where the given devicegroup is in.
        /// </summary>
        /// <param name="c">The container.</param>
        /// <param name="group">The group.</param>
        /// <returns>Indexes</returns>
        public static IEnumerable<int> ContainsGroup(this IEntryContainer c, IDeviceGroup group)
        {
            if (c == null)
                throw new ArgumentNullException("c");
            if (group == null)
                throw new ArgumentNullException("group");

            // The iterator is split off so the argument checks run when the method is called, not
            // only once enumeration starts.
            return ContainsGroupIterator(c, group);
        }

        private static IEnumerable<Int32> ContainsGroupIterator(IEntryContainer c, IDeviceGroup group)
        {
            // Indexes are yielded from the last to the first, so callers that delete by index in
            // this order do not invalidate the indexes still to come.
            for (int i = c.SceneEntrys.Count - 1; i >= 0; --i)
            {
                if (c[i].DeviceGroup.Equals(group))
                    yield return i;
            }
        }

        /// <summary>
        /// Enumerates the indexes in this container where the given property is in.
        /// </summary>
        /// <param name="c">The container.</param>
        /// <param name="prop">The property.</param>
        /// <returns>Indexes</returns>
        public static IEnumerable<Int32> ContainsProperty(this IEntryContainer c, IDeviceProperty prop)
        {
            if (c == null)
                throw new ArgumentNullException("c");
            if (prop == null)
                throw new ArgumentNullException("prop");

            return ContainsPropertyIterator(c, prop);
        }

        private static IEnumerable<Int32> ContainsPropertyIterator(IEntryContainer c, IDeviceProperty prop)
        {
            for (int i = c.SceneEntrys.Count - 1; i >= 0; --i)
            {
                if (object.Equals(c[i].DeviceProperty, prop))
                    yield return i;
            }
        }

        /// <summary>
        /// Enumerates the indexes in this container where the given devicegroup and property is in.
        /// </summary>
        /// <param name="c">The container.</param>
        /// <param name="group">The group.</param>
        /// <param name="prop">The property.</param>
        /// <returns>Indexes</returns>
        public static IEnumerable<Int32> ContainsGroupAndProperty(this IEntryContainer c, IDeviceGroup group, IDeviceProperty prop)
        {
            // Intersect keeps the order of the group search, so the indexes still run from last to
            // first.
            return ContainsGroup(c, group).Intersect(ContainsProperty(c, prop));
        }

        /// <summary>
        /// Enumerates the indexes in this container where the given device is in.
        /// </summary>
        /// <param name="c">The container.</param>
        /// <param name="device">The device.</param>
        /// <param name="solo">Flag indicating whether to just find entrys where the devicegroup contains only the one (<code>true</code>) given device or not (<code>false</code>).</param>
        /// <returns>Indexes</returns>
        public static IEnumerable<Int32> ContainsDevice(this IEntryContainer c, IDevice device, bool solo = true)
        {
            if (c == null)
                throw new ArgumentNullException("c");
            if(device == null)
                throw new ArgumentNullException("device");

            return ContainsDeviceIterator(c, device, solo);
        }

        private static IEnumerable<Int32> ContainsDeviceIterator(IEntryContainer c, IDevice device, bool solo)
        {
            for (int i = c.SceneEntrys.Count - 1; i >= 0; --i)
            {
                if (solo)
                {
                    // In solo mode a group matches only if its single device is the given device;
                    // groups with more devices are skipped.
                    if (c[i].DeviceGroup.Devices.Count == 1 && c[i].DeviceGroup.Devices[0].Equals(device))
                    {
                        yield return i;
                        continue;
                    }
                }
                else if (c[i].DeviceGroup.Devices.Any((d) => d.Equals(device)))
                {
                    yield return i;
                    continue;
                }
            }
        }

        /// <summary>
        /// Enumerates the indexes in this container where the given device and property is in.
        /// </summary>
        /// <param name="c">The container.</param>
        /// <param name="device">The device.</param>
        /// <param name="prop">The property.</param>
        /// <param name="solo">Flag indicating whether to just find entrys where the devicegroup contains only the one (<code>true</code>) given device or not (<code>false</code>).</param>
        /// <returns>Indexes</returns>
        public static IEnumerable<Int32> ContainsDeviceAndProperty(this IEntryContainer c, IDevice device, IDeviceProperty prop, bool solo = true)
        {
            return ContainsDevice(c, device,solo).Intersect(ContainsProperty(c,prop));
        }

        #endregion

        /// <summary>
        /// Create a scene of container. This is only a helping method.
        /// </summary>
        public static IScene CreateSceneFromEntryContainer(this IEntryContainer container)
        {
            IScene ns = SceneFactory.CreateScene();
            // Entry change events are held back while the entries and times are filled in and
            // resumed once the scene is complete.
            ns.SuspendEntryChangedEvent();
            ns.addSceneEntrys(container.SceneEntrys.Select((c) => c.copy()));
            ns.Fade = container.Fade;
            ns.Delay = container.Delay;
            // Fade down and delay down are copied only when they are explicitly set, so unset
            // values keep following the scene's own defaults.
            if(container.IsFadeDownSet)
                ns.FadeDown = container.FadeDown;
            if(container.IsDelayDownSet)
                ns.DelayDown = container.DelayDown;
            ns.Name = "Copy of "+container.Name;
            ns.ResumeEntryChangedEvent();
            return ns;
        }
    }
}
