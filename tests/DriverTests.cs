/*
 * Drives the driver end to end through the controller its entry point creates, with the Data
 * folder copied beside the test assembly. Helpers turn "Id=value; ..." strings into configuration,
 * read property values as text, and run commands while collecting the event ids raised during the
 * call. Reflection on private fields reaches the entity and its trial timer. Each test loads its
 * own controller, so no state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using MultiShadesTileV2;
using Xunit;

namespace MultiShadesTileV2.Tests
{
    /// <summary>
    /// Drives the driver as a host joins it: the entry point, the controller it returns, the
    /// configuration controller and the entity behind them, with the driver's shipped data.
    /// </summary>
    public class DriverTests
    {
        private static DriverController Load()
        {
            // The data folder is found under the test run's base directory, so the driver's Data
            // folder must be copied to the build output for the UI definition test to see its XML.
            return new MultiShadesTileV2EntryPoint().CreateDriverControllerInstance(
                new DriverControllerCreationArgs(Path.Combine(AppContext.BaseDirectory, "Data"), "tests"));
        }

        /// <summary>
        /// Each ';' piece must hold an '=': a trailing ';' leaves an empty piece whose p[1] throws,
        /// a repeated id makes ToDictionary throw, and a value holding a second '=' is cut there.
        /// Example: "MainPageTitle=Upstairs; ShowStopButton=false" gives MainPageTitle to Upstairs
        /// and ShowStopButton to false.
        /// </summary>
        private static ApplyConfigurationResult Apply(DriverController controller, string pairs)
        {
            return controller.ConfigurationController.ApplyConfiguration(pairs.Split(';')
                .Select(p => p.Split('='))
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim()));
        }

        private static string Get(DriverController controller, string propertyId)
        {
            // Values are compared as text, so booleans are checked as "true" and "false".
            return controller.GetPropertyValue(propertyId).ToString();
        }

        /// <summary>
        /// Runs a command and returns the events it raised and whether its result was an error.
        /// </summary>
        private static List<string> Run(DriverController controller, string commandId, out bool isError, string doCommandId = null)
        {
            List<string> events = new List<string>();
            // The listener is attached only around ExecuteCommand, so only events raised before
            // that call returns are collected.
            Action<DriverEntityEvent> listener = e => events.Add(e.Id);
            Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
            if (doCommandId != null)
            {
                args["commandId"] = new DriverEntityValue(doCommandId);
            }
            // If the result callback is never called, isError stays false.
            bool error = false;
            controller.EntityEventRaised += listener;
            controller.ExecuteCommand(commandId, args, r => error = r.IsError);
            controller.EntityEventRaised -= listener;
            isError = error;
            return events;
        }

        private static object Entity(DriverController controller)
        {
            // Reads the private _root field; a renamed field gives null here and a
            // NullReferenceException below, and a controller of another type makes GetValue throw.
            FieldInfo root = typeof(DispatchingDeviceController).GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((ConfigurableDriverEntity)root.GetValue(controller)).Entity;
        }

        private static FieldInfo TrialTimer(object entity)
        {
            // Returns the field itself, not its value, so callers can read it again after Dispose.
            return entity.GetType().GetField("_trialTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        [Fact]
        public void LoadOffersFiveVisibleShadesWithTheirProgrammables()
        {
            using (DriverController controller = Load())
            {
                Assert.Equal("true", Get(controller, "shade5Visible"));
                Assert.Equal("false", Get(controller, "shade6Visible"));
                // Labels exist for all 30 shades even though only five are visible at load.
                Assert.Equal("Shade Name 30", Get(controller, "shade30SubheaderLabel"));
                IDictionary<string, string> commands = controller.GetCommandNames();
                // 93 attribute commands, 2 extension commands, 5 shades x 3 ops and the group's 3.
                Assert.Equal(113, commands.Count);
                Assert.Equal("Shade 05: Shade Name 5 Stop", commands["shade5StopOp"]);
                Assert.False(commands.ContainsKey("shade6OpenOp"));
                Assert.Contains("extension:setPropertyValue", commands.Keys);
                // Five shades with three events each, plus the group's three: 15 + 3 = 18.
                Assert.Equal(18, controller.GetEventNames().Count);
            }
        }

        [Fact]
        public void ConfigurationPushesTitleStopFlagAndNames()
        {
            using (DriverController controller = Load())
            {
                List<IReadOnlyDictionary<string, DriverEntityValue>> batches = new List<IReadOnlyDictionary<string, DriverEntityValue>>();
                // Subscribed after Load, so only changes caused by the Apply below are recorded.
                controller.PropertiesChanged += batches.Add;

                Apply(controller, "MainPageTitle=Upstairs; ShowStopButton=false; ShadeNameProperty2=Hall");

                // Three configuration values changed in one Apply must arrive as a single batch.
                // Each configuration id maps to its own property id (ShowStopButton to
                // stopVisible, ShadeNameProperty2 to shade2SubheaderLabel).
                IReadOnlyDictionary<string, DriverEntityValue> batch = Assert.Single(batches);
                Assert.Equal("Upstairs", batch["mainPageTitle"].ToString());
                Assert.Equal("false", batch["stopVisible"].ToString());
                Assert.Equal("Hall", batch["shade2SubheaderLabel"].ToString());
                Assert.Equal("Hall", Get(controller, "shade2SubheaderLabel"));
                Assert.Equal("Upstairs", controller.ConfigurationController.GetAllConfigurationValues().ConfigurationSettings["MainPageTitle"]);
            }
        }

        [Fact]
        public void StepsFollowTheQuantityAndItsChangesAreAnnounced()
        {
            using (DriverController controller = Load())
            {
                IDriverConfigurationController configuration = controller.ConfigurationController;
                List<ConfigurationListChangedEventArgs> changes = new List<ConfigurationListChangedEventArgs>();
                configuration.ConfigurationListChanged += (sender, e) => changes.Add(e);

                ConfigurationStep first = configuration.GetFirstConfigurationStep();
                // The order of the first step's items is part of what is checked.
                Assert.Equal(new[] { "LicenseKey", "MainPageTitle", "ShowInHome", "ShowInRoom", "ShowStopButton", "ShadeQuantity" }, first.ConfigurationItems.Select(i => i.Id));

                ApplyConfigurationStepResult names = configuration.ApplyConfigurationStep(first.Id, new Dictionary<string, string> { { "ShadeQuantity", "3" } });
                Assert.Equal(new[] { "ShadeNameProperty1", "ShadeNameProperty2", "ShadeNameProperty3" }, names.NextConfigurationStep.ConfigurationItems.Select(i => i.Id));

                // The steps for shades 11..20 and 21..30 are empty at quantity 3 and skipped, and
                // what was wrong in the step applied is still reported.
                ApplyConfigurationStepResult last = configuration.ApplyConfigurationStep(names.NextConfigurationStep.Id, new Dictionary<string, string> { { "ShadeName2", "Hall" } });
                Assert.Null(last.NextConfigurationStep);
                // "ShadeName2" is not an item id (the item is ShadeNameProperty2), so it is
                // reported as invalid.
                Assert.Equal(new[] { "ShadeName2" }, last.InvalidConfigurationItemIdsReceived);

                Apply(controller, "ShadeQuantity=5");
                Apply(controller, "ShadeQuantity=2");
                // The first recorded notice is for 3 to 5, so applying the steps is expected to
                // raise no list change. 5 to 2 then removes names 3, 4 and 5.
                Assert.Equal(new[] { "ShadeNameProperty4", "ShadeNameProperty5" }, changes[0].AddedItems.Select(i => i.Id));
                Assert.Equal(new[] { "ShadeNameProperty3", "ShadeNameProperty4", "ShadeNameProperty5" }, changes[1].RemovedItemIds);
            }
        }

        [Fact]
        public void UiDefinitionTileFollowsShowInHomeAndRoom()
        {
            using (DriverController controller = Load())
            {
                // At load the tile shows on the home page.
                Assert.Contains("showinhomepage=\"#true\"", Get(controller, "extension:uiDefinition"));
                Apply(controller, "MainPageTitle=Tile");
                List<string> pushed = new List<string>();
                // Subscribed after the first Apply, so only the push caused by the next Apply is
                // counted.
                controller.PropertiesChanged += changes => pushed.AddRange(changes.Where(c => c.Key == "extension:uiDefinition").Select(c => c.Value.ToString()));

                Apply(controller, "ShowInHome=false; ShowInRoom=true");

                // Both flags changed in one Apply must push the UI definition once, and reading
                // the property afterwards must give the same XML.
                string xml = Assert.Single(pushed);
                Assert.Contains("<tile showinhomepage=\"#false\" showinroompage=\"#true\"", xml);
                Assert.Equal(xml, Get(controller, "extension:uiDefinition"));
            }
        }

        [Fact]
        public void DoCommandRunsTheTileCommandAndRaisesItsEvent()
        {
            using (DriverController controller = Load())
            {
                bool isError;
                // doCommand is given "shade3Open", not the programmable's "shade3OpenOp" id, and
                // is expected to raise only that shade's event.
                Assert.Equal(new[] { "shade3OpenEvent" }, Run(controller, "extension:doCommand", out isError, "shade3Open"));
                Assert.False(isError);
                Assert.Equal(new[] { "allShadesStopEvent" }, Run(controller, "allShadesStop", out isError));
            }
        }

        [Fact]
        public void DoCommandReportsAnUnknownCommandId()
        {
            using (DriverController controller = Load())
            {
                bool isError;
                // An unknown id raises no event, and the executor reports an error result carrying
                // an "Unknown commandId" message.
                Assert.Empty(Run(controller, "extension:doCommand", out isError, "shade3Spin"));
                Assert.True(isError);
            }
        }

        [Fact]
        public void ProgrammablesAreRebuiltOnRenameQuantityAndStopOption()
        {
            using (DriverController controller = Load())
            {
                int definitionChanges = 0;
                controller.DefinitionChanged += () => definitionChanges++;

                // One Apply that changes the quantity and two names must raise DefinitionChanged
                // once, not once per value.
                Apply(controller, "ShadeQuantity=7; ShadeNameProperty7=Kitchen; ShadeNameProperty2=Hall");
                Assert.Equal(1, definitionChanges);
                // Friendly names pad the shade number to two digits (7 becomes "07") and end with
                // the operation.
                Assert.Equal("Shade 07: Kitchen Close", controller.GetEventNames()["shade7CloseEvent"]);
                Assert.Equal("Shade 02: Hall Open", controller.GetCommandNames()["shade2OpenOp"]);
                bool isError;
                Assert.Equal(new[] { "shade7CloseEvent" }, Run(controller, "shade7CloseOp", out isError));

                // Re-sending the same values changes nothing, so no notice goes out.
                Apply(controller, "ShadeNameProperty7=Kitchen");
                Assert.Equal(1, definitionChanges);

                Apply(controller, "ShowStopButton=false");
                // Turning the stop button off rebuilds the programmables again. No event id may
                // contain "Stop", including the group's, while the group's open event stays.
                Assert.Equal(2, definitionChanges);
                IDictionary<string, string> events = controller.GetEventNames();
                Assert.DoesNotContain(events.Keys, id => id.Contains("Stop"));
                Assert.Contains("allShadesOpenEvent", events.Keys);
            }
        }

        [Fact]
        public void QuantityOfOneDropsTheGroupAndQuantityIsClamped()
        {
            using (DriverController controller = Load())
            {
                // A quantity of 0 behaves as 1: shade 1 alone is visible and the group's Op
                // commands are removed.
                Apply(controller, "ShadeQuantity=0");
                Assert.Equal("true", Get(controller, "shade1Visible"));
                Assert.Equal("false", Get(controller, "shade2Visible"));
                Assert.DoesNotContain(controller.GetCommandNames().Keys, id => id.StartsWith("allShades") && id.EndsWith("Op"));

                // 45 is held as 30, so every shade is visible and the group returns.
                Apply(controller, "ShadeQuantity=45");
                Assert.Equal("true", Get(controller, "shade30Visible"));
                Assert.Contains("allShadesStopOp", controller.GetCommandNames().Keys);
                Assert.Contains("shade30OpenOp", controller.GetCommandNames().Keys);

                // 45 was held as 30, so going down to 29 removes shade 30's name alone.
                List<ConfigurationListChangedEventArgs> changes = new List<ConfigurationListChangedEventArgs>();
                controller.ConfigurationController.ConfigurationListChanged += (sender, e) => changes.Add(e);
                Apply(controller, "ShadeQuantity=29");
                Assert.Equal(new[] { "ShadeNameProperty30" }, Assert.Single(changes).RemovedItemIds);
            }
        }

        [Fact]
        public void BadValuesAndUnknownIdsAreReportedAndTheRestApplies()
        {
            using (DriverController controller = Load())
            {
                // One unparsable number, one unparsable boolean, one unknown id and one good value
                // go in the same Apply.
                ApplyConfigurationResult result = Apply(controller, "ShadeQuantity=abc; ShowInRoom=maybe; Bogus=1; MainPageTitle=Kept");

                Assert.Equal(new[] { "Bogus" }, result.InvalidConfigurationItemIdsReceived);
                // Sorted so the check does not depend on the order errors were reported in.
                Assert.Equal(new[] { "ShadeQuantity", "ShowInRoom" }, result.ConfigurationErrorsByItemId.Keys.OrderBy(k => k));
                Assert.Equal("Kept", Get(controller, "mainPageTitle"));
                // The bad quantity leaves the default of five visible shades.
                Assert.Equal("true", Get(controller, "shade5Visible"));
                Assert.Equal("false", Get(controller, "shade6Visible"));
                // ShadeQuantity stays listed as still to set after its bad value, while
                // MainPageTitle, which was applied, does not.
                Assert.Contains(result.RemainingConfigurationItemsToSet, i => i.Id == "ShadeQuantity");
                Assert.DoesNotContain(result.RemainingConfigurationItemsToSet, i => i.Id == "MainPageTitle");
            }
        }

        [Fact]
        public void ValuesAboveTheQuantityAreLeftOut()
        {
            using (DriverController controller = Load())
            {
                Apply(controller, "ShadeQuantity=4; ShadeNameProperty1=A; ShadeNameProperty2=B; ShadeNameProperty3=C; ShadeNameProperty4=D");
                // Lowering the quantity from 4 to 2 must drop the stored names of shades 3 and 4
                // while keeping 1 and 2.
                Apply(controller, "ShadeQuantity=2");

                IDictionary<string, string> values = controller.ConfigurationController.GetAllConfigurationValues().ConfigurationSettings;
                // Only values that were set are returned; MainPageTitle and the other items never
                // set here are absent.
                Assert.Equal(new[] { "ShadeNameProperty1", "ShadeNameProperty2", "ShadeQuantity" }, values.Keys.OrderBy(k => k));
                Assert.Equal("B", values["ShadeNameProperty2"]);
            }
        }

        [Fact]
        public void AfterTheTrialWithoutAValidKeyLabelsAndCommandsStop()
        {
            using (DriverController controller = Load())
            {
                Apply(controller, "LicenseKey=NOT-A-REAL-KEY; ShadeNameProperty1=Kitchen");
                bool isError;
                // A wrong key leaves the trial running.
                Assert.Equal("Kitchen", Get(controller, "shade1SubheaderLabel"));
                Assert.Single(Run(controller, "shade1OpenOp", out isError));

                List<IReadOnlyDictionary<string, DriverEntityValue>> batches = new List<IReadOnlyDictionary<string, DriverEntityValue>>();
                controller.PropertiesChanged += batches.Add;
                object entity = Entity(controller);
                // Calls the private expiry handler directly with a null argument, so the test does
                // not wait for the real timer.
                entity.GetType().GetMethod("OnTrialExpired", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(entity, new object[] { null });

                // One batch sets the labels to "Unlicensed", and shade 30's label changes as well
                // as shade 1's.
                Assert.Equal("Unlicensed", Assert.Single(batches)["shade1SubheaderLabel"].ToString());
                Assert.Equal("Unlicensed", Get(controller, "shade30SubheaderLabel"));
                // After expiry, commands raise no events, whether run directly or through
                // doCommand; the error flag is not checked.
                Assert.Empty(Run(controller, "shade1OpenOp", out isError));
                Assert.Empty(Run(controller, "extension:doCommand", out isError, "allShadesOpen"));
            }
        }

        [Fact]
        public void DisposingTheControllerStopsThePendingTrial()
        {
            // Not in a using block, because the entity is inspected after Dispose.
            DriverController controller = Load();
            Apply(controller, "MainPageTitle=Tile");
            object entity = Entity(controller);
            // After a configuration is applied, the trial timer is expected to be pending.
            Assert.NotNull(TrialTimer(entity).GetValue(entity));

            controller.Dispose();

            // Disposing the controller must clear the entity's trial timer field.
            Assert.Null(TrialTimer(entity).GetValue(entity));
        }
    }
}
