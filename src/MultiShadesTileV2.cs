using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace MultiShadesTileV2
{
    public class MultiShadesTileV2EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            try
            {
            DriverImplementationResources implementation = DriverImplementationResources.FromCreationArgs(args, typeof(MultiShadesTileV2EntryPoint));
            MultiShadesTileV2Entity entity = new MultiShadesTileV2Entity(args, implementation);

            // The passed-in configuration controller is the one the entity exposes, so any
            // filtering happens inside the entity and not here.
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(
                    entity.ControllerId,
                    entity,
                    entity.ConfigurationController),
                args,
                null);
            }
            catch (Exception ex)
            {
                // Logging is wrapped in its own try so that a logging failure cannot hide the
                // original exception, which is rethrown with its stack intact.
                try { Crestron.SimplSharp.ErrorLog.Error("MultiShadesTileV2: CreateDriverControllerInstance FAILED: " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// IDriverConfigurationController decorator that filters the configuration
    /// catalog to the current element quantity. Items whose id carries an element
    /// index above the quantity are dropped from configuration steps, apply results
    /// and the configuration values. Items that pass through are cached by id so
    /// they can be re-added when the quantity grows; ConfigurationListChanged is
    /// raised for the items added or removed by a quantity change.
    /// </summary>
    internal class QuantityFilteringConfigurationController : IDriverConfigurationController
    {
        // Per-element item-id patterns. Ids matching no pattern always pass the filter.
        private static readonly string[] PatternPrefixes = new string[] { "ShadeNameProperty" };
        /// <summary>
        /// Each suffix pairs by position with the prefix at the same index. Both arrays must keep
        /// the same length.
        /// </summary>
        private static readonly string[] PatternSuffixes = new string[] { "" };
        private readonly IDriverConfigurationController _inner;
        private readonly Func<int> _quantityProvider;
        private readonly string _controllerId;
        private readonly Dictionary<string, ConfigurationItem> _seenItems = new Dictionary<string, ConfigurationItem>();

        public QuantityFilteringConfigurationController(IDriverConfigurationController inner, Func<int> quantityProvider, string controllerId)
        {
            _inner = inner;
            _quantityProvider = quantityProvider;
            _controllerId = controllerId;

            // Inner events are re-raised with this decorator as sender, so subscribers only ever
            // see this controller.
            _inner.ConfigurationItemsUpdated += RelayConfigurationItemsUpdated;
            _inner.ConfigurationListChanged += RelayConfigurationListChanged;
            _inner.StatusChanged += RelayStatusChanged;
        }

        // ErrorLog-only diagnostics.
        private static void DiagError(string msg)
        {
            try { Crestron.SimplSharp.ErrorLog.Error("MultiShadesTileV2 cfg: " + msg); } catch { }
        }

        public event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        public event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        private void RelayConfigurationItemsUpdated(object sender, ConfigurationItemsUpdatedEventArgs e)
        {
            EventHandler<ConfigurationItemsUpdatedEventArgs> handler = ConfigurationItemsUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void RelayConfigurationListChanged(object sender, ConfigurationListChangedEventArgs e)
        {
            EventHandler<ConfigurationListChangedEventArgs> handler = ConfigurationListChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void RelayStatusChanged(object sender, StatusChangedEventArgs e)
        {
            EventHandler<StatusChangedEventArgs> handler = StatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region IDriverConfigurationController Members

        public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values)
        {
            // Delegate, cache and filter the remaining items against the quantity
            // after the apply, and raise ConfigurationListChanged when the quantity changed.
            int before = _quantityProvider();
            ApplyConfigurationResult result = _inner.ApplyConfiguration(values);
            // The quantity is read again after the apply because applying values can change it.
            // Filtering then uses the new count, so a shrink hides the slots that are now above it
            // in the same call.
            int after = _quantityProvider();
            if (result == null)
            {
                return null;
            }

            List<ConfigurationItem> filtered = null;
            if (result.RemainingConfigurationItemsToSet != null)
            {
                // Items are cached before filtering so that items dropped now can still be
                // re-added later by RaiseQuantityChanged when the quantity grows.
                CacheItems(result.RemainingConfigurationItemsToSet);
                filtered = FilterItems(result.RemainingConfigurationItemsToSet, after);
            }

            // The list-change event is raised only on a real change, whether or not any remaining
            // items came back.
            if (after != before)
            {
                RaiseQuantityChanged(before, after);
            }

            // Only rebuild the result when filtering actually dropped items; otherwise the inner
            // result goes back unchanged, keeping reference identity for callers.
            if (filtered != null && filtered.Count != result.RemainingConfigurationItemsToSet.Count)
            {
                return new ApplyConfigurationResult(filtered, result.InvalidConfigurationItemIdsReceived, result.ConfigurationErrorsByItemId);
            }

            return result;
        }

        public ConfigurationValueCollection GetAllConfigurationValues()
        {
            // Strip values of elements above the current quantity; the original
            // collection is returned when nothing was stripped.
            ConfigurationValueCollection collection = _inner.GetAllConfigurationValues();
            int q = _quantityProvider();
            if (collection == null || collection.ConfigurationSettings == null)
            {
                return collection;
            }
            Dictionary<string, string> cleaned = new Dictionary<string, string>();
            bool stripped = false;
            foreach (KeyValuePair<string, string> kv in collection.ConfigurationSettings)
            {
                int idx = ElementIndexForItemId(kv.Key);
                // Values with no element index (idx 0) are always kept; others are kept only up to
                // the current quantity.
                if (idx != 0 && idx > q)
                {
                    stripped = true;
                    continue;
                }
                cleaned.Add(kv.Key, kv.Value);
            }
            if (!stripped)
            {
                return collection;
            }
            return new ConfigurationValueCollection(cleaned);
        }

        public DriverControllerStatus GetStatus()
        {
            return _inner.GetStatus();
        }

        public void SetTransportImplementation(TransportTx transportTx, Action<string, Action<string>> addRxHandler, Action<string, Action<string>> removeRxHandler)
        {
            _inner.SetTransportImplementation(transportTx, addRxHandler, removeRxHandler);
        }

        public void UnsetTransportImplementation()
        {
            _inner.UnsetTransportImplementation();
        }

        public ConfigurationStep GetFirstConfigurationStep()
        {
            return FilterStep(_inner.GetFirstConfigurationStep());
        }

        public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values)
        {
            ApplyConfigurationStepResult result = _inner.ApplyConfigurationStep(stepId, values);
            // The caller's own apply: its invalid ids, errors and message are the ones reported,
            // even when empty steps are skipped after it.
            ApplyConfigurationStepResult applied = result;

            // Skip past steps that are empty after filtering, applying them with
            // an empty values set, until a non-empty step is reached.
            while (result != null && result.NextConfigurationStep != null)
            {
                ConfigurationStep nextFiltered = FilterStep(result.NextConfigurationStep);
                // FilterStep never returns null for a non-null step, so Count is safe here.
                if (nextFiltered.ConfigurationItems.Count > 0)
                {
                    // A step object that filtering left unchanged is passed through with the
                    // original result; a new result is built only when items were dropped or
                    // steps were skipped.
                    if (!ReferenceEquals(nextFiltered, result.NextConfigurationStep) || !ReferenceEquals(result, applied))
                    {
                        return new ApplyConfigurationStepResult(
                            nextFiltered,
                            applied.InvalidConfigurationItemIdsReceived,
                            applied.ConfigurationErrorsByItemId,
                            applied.ErrorMessage);
                    }
                    return result;
                }
                // An empty filtered step is applied to the inner controller with no values so that
                // it advances. Its unfiltered items are not shown, so none can be set here. The
                // loop ends at a null result, a null next step or a step with items left.
                result = _inner.ApplyConfigurationStep(result.NextConfigurationStep.Id, new Dictionary<string, string>());
            }

            // Skipping ran to the last step, so no step follows; the caller's apply is reported.
            if (result != null && !ReferenceEquals(result, applied))
            {
                return new ApplyConfigurationStepResult(null, applied.InvalidConfigurationItemIdsReceived, applied.ConfigurationErrorsByItemId, applied.ErrorMessage);
            }
            return result;
        }

        #endregion

        #region Catalog realization

        // Raise ConfigurationListChanged for the element indexes in
        // [min(before,after)+1, max(before,after)]: cached items are added
        // when after > before, item ids are removed when after < before.
        private void RaiseQuantityChanged(int before, int after)
        {
            try
            {
                List<ConfigurationItem> added = new List<ConfigurationItem>();
                List<string> removed = new List<string>();
                // Example: before 2, after 5 gives indexes 3..5, each added from the cache. Before
                // 5, after 2 gives 3..5 as removed ids. Equal counts give an empty range, and
                // nothing is raised.
                int lo = Math.Min(before, after) + 1;
                int hi = Math.Max(before, after);
                for (int idx = lo; idx <= hi; idx++)
                {
                    for (int p = 0; p < PatternPrefixes.Length; p++)
                    {
                        string id = PatternPrefixes[p] + idx + PatternSuffixes[p];
                        if (after > before)
                        {
                            ConfigurationItem item;
                            // Only items already seen in a step or apply result can be added. A
                            // slot that never passed through is left out of the event.
                            if (_seenItems.TryGetValue(id, out item))
                            {
                                added.Add(item);
                            }
                        }
                        else
                        {
                            // Removed ids are built from the pattern, not looked up in the cache,
                            // so ids never seen before can be listed as removed.
                            removed.Add(id);
                        }
                    }
                }
                // When no cached item matched, no empty event is raised.
                if (added.Count == 0 && removed.Count == 0)
                {
                    return;
                }
                EventHandler<ConfigurationListChangedEventArgs> handler = ConfigurationListChanged;
                if (handler != null)
                {
                    handler(this, new ConfigurationListChangedEventArgs(_controllerId, added, removed));
                }
            }
            catch (Exception ex)
            {
                // A failure while building or raising the event is logged and swallowed, so the
                // apply that triggered it still returns its result.
                DiagError("RaiseQuantityChanged FAILED: " + ex.Message);
            }
        }

        private ConfigurationStep FilterStep(ConfigurationStep step)
        {
            if (step == null)
            {
                return null;
            }
            CacheItems(step.ConfigurationItems);
            List<ConfigurationItem> filtered = FilterItems(step.ConfigurationItems, _quantityProvider());
            // Items are counted by enumeration because ConfigurationItems is treated only as an
            // enumerable here.
            int total = 0;
            foreach (ConfigurationItem _ in step.ConfigurationItems)
            {
                total++;
            }
            if (filtered.Count == total)
            {
                return step;
            }
            // The step keeps its Id, so later ApplyConfigurationStep calls with that id still
            // reach the inner step.
            return new ConfigurationStep(step.Id, filtered);
        }

        // Filter to realized slots: an item whose id carries an element index
        // above the quantity is dropped. Ids with no element index pass.
        private static List<ConfigurationItem> FilterItems(IEnumerable<ConfigurationItem> items, int quantity)
        {
            List<ConfigurationItem> filtered = new List<ConfigurationItem>();
            foreach (ConfigurationItem item in items)
            {
                int elementIndex = ElementIndexForItemId(item.Id);
                // Index 0 means no per-element pattern matched, so such items are always kept.
                // Example: with quantity 3, ShadeNameProperty4 is dropped and ShadeNameProperty3
                // is kept.
                if (elementIndex == 0 || elementIndex <= quantity)
                {
                    filtered.Add(item);
                }
            }
            return filtered;
        }

        // Caches every item passing through, keyed by item id, so that it can
        // be re-added when the quantity increases.
        private void CacheItems(IEnumerable<ConfigurationItem> items)
        {
            if (items == null)
            {
                return;
            }
            foreach (ConfigurationItem item in items)
            {
                if (item != null && !string.IsNullOrEmpty(item.Id))
                {
                    // The latest instance seen for an id replaces any earlier one. Null items and
                    // items with empty ids are skipped because they have no key.
                    _seenItems[item.Id] = item;
                }
            }
        }

        // Returns the 1-based element index when an item id matches a
        // per-element pattern "prefix" + n + "suffix" with n >= 1; 0 otherwise.
        private static int ElementIndexForItemId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }
            for (int p = 0; p < PatternPrefixes.Length; p++)
            {
                string prefix = PatternPrefixes[p];
                string suffix = PatternSuffixes[p];
                // The id must be longer than prefix plus suffix so at least one digit remains
                // between them. The bare prefix itself yields 0.
                if (id.Length <= prefix.Length + suffix.Length || !id.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                if (suffix.Length > 0 && !id.EndsWith(suffix, StringComparison.Ordinal))
                {
                    continue;
                }
                int n;
                // A number that does not parse, or a value below 1, yields no match. Note that
                // int.TryParse accepts a leading sign or whitespace.
                if (int.TryParse(id.Substring(prefix.Length, id.Length - prefix.Length - suffix.Length), out n) && n >= 1)
                {
                    return n;
                }
            }
            return 0;
        }

        #endregion
    }
}
