/*
 * Presents up to thirty shades to a control panel as UI properties (a label and a visibility flag
 * per shade, plus a stop flag and a page title) and as commands that raise per-shade or group
 * open, close and stop events. Configuration arrives through ApplyConfigurationItems, which
 * updates the shared fields, rechecks the license, pushes every property value, patches the tile
 * XML and then calls SyncProgrammables to add or remove the runtime events and commands that match
 * the current quantity, names and stop option. The registration flag arrays mirror what is
 * currently registered, so each Register/Unregister helper can be called repeatedly without
 * duplicating ids. The constructor registers the defaults first; the first apply then runs
 * InitializeEntity, which starts a one-shot trial timer. IsActive (licensed or trial still
 * running) gates every label and every command, and trial expiry re-pushes the labels so they show
 * the unlicensed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace MultiShadesTileV2
{
    /// <summary>
    /// Entity root for the MultiShades Tile driver.
    ///
    /// UI-bound properties are exposed as values; per-shade events and
    /// commands are registered at runtime and rebound when shade names,
    /// the stop option or the configurable shade quantity (up to 30) change.
    /// </summary>
    internal class MultiShadesTileV2Entity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Sizes every per-shade array and bounds the quantity and all loops; the attribute-based
        /// property and command ids are written out for shades 1 to 30, so this value and those
        /// members must stay in step.
        /// </summary>
        private const int ShadeCount = 30;
        /// <summary>
        /// Returned by ShadeLabel in place of every shade name whenever neither the license nor the
        /// trial is active.
        /// </summary>
        private const string UnlicensedStatus = "Unlicensed";

        /// <summary>
        /// Names by shade number minus one: shade 1 is _name[0]. They start as "Shade Name N" and
        /// are replaced by the ShadeNameProperty N configuration values.
        /// </summary>
        private readonly string[] _name = new string[ShadeCount];
        /// <summary>
        /// True for exactly the first _quantity entries; set in the constructor and recomputed by
        /// ApplyQuantity.
        /// </summary>
        private readonly bool[] _visible = new bool[ShadeCount];
        /// <summary>
        /// Drives both the stopVisible property and whether the per-shade and group stop events and
        /// commands are registered.
        /// </summary>
        private bool _stopEnabled = true;
        private string _mainPageTitle = "MultiShades Tile";
        /// <summary>
        /// Clamped to 1..ShadeCount by ApplyQuantity; a value of 2 or more also enables the
        /// all-shades group in SyncProgrammables.
        /// </summary>
        private int _quantity = 5;
        /// <summary>
        /// Both show flags are written into the tile element's attributes by BuildUiXml.
        /// </summary>
        private bool _showInHome = true;
        private bool _showInRoom = true;
        /// <summary>
        /// The UI XML exactly as loaded; BuildUiXml parses this template on every call, so patches
        /// never pile up on an already patched copy.
        /// </summary>
        private readonly string _baseUiXml;
        /// <summary>
        /// Null when no UI definition was found, in which case RefreshUiDefinition returns at once.
        /// </summary>
        private readonly CachedPropertyInstance _uiDefinitionProperty;
        /// <summary>
        /// Set by the first configuration apply, which separates that apply (start the trial,
        /// refresh the UI XML without notifying) from later ones (push values and restart the trial
        /// when unlicensed).
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True while shade n-1's open and close events and commands exist; compared by
        /// SyncProgrammables with the wanted state.
        /// </summary>
        private readonly bool[] _shadeRegistered = new bool[ShadeCount];
        /// <summary>
        /// Tracks the all-shades open and close event and command pair.
        /// </summary>
        private bool _allShadesRegistered;
        /// <summary>
        /// Stop registration is tracked apart from open and close, so toggling the stop option adds
        /// or removes only the stop pair without rebuilding the shade.
        /// </summary>
        private readonly bool[] _shadeStopRegistered = new bool[ShadeCount];
        private bool _allShadesStopRegistered;

        // Licensing and trial: the key is an HMACSHA256 of the processor's MAC address.
        private const string LicenseSecret = "YOUR_LICENSE_SECRET";
        /// <summary>
        /// 7,200,000 ms = 120 minutes; used as the one-shot due time of the trial timer, which is
        /// never periodic.
        /// </summary>
        private const long TrialMilliseconds = 7200000; // 2 hours
        /// <summary>
        /// Holds the last LicenseKey value supplied; an apply that omits that key leaves the stored
        /// key unchanged.
        /// </summary>
        private string _licenseKey = "";
        /// <summary>
        /// Recomputed on every apply by VerifyLicenseKey.
        /// </summary>
        private bool _isLicensed;
        /// <summary>
        /// Starts true so labels and commands work before the first apply; only OnTrialExpired sets
        /// it false.
        /// </summary>
        private bool _isTrialActive = true;
        /// <summary>
        /// Guards creation, rescheduling and disposal of _trialTimer between configuration applies
        /// and Dispose.
        /// </summary>
        private readonly object _trialLock = new object();
        /// <summary>
        /// Null whenever no trial countdown is pending.
        /// </summary>
        private System.Threading.Timer _trialTimer;

        // ---- Diagnostics ---------------------------------------------------
        private readonly string _dataDir;
        private readonly string _driverId;

        /// <summary>
        /// Prefixes the message and swallows any failure of the logger itself, so it can be called
        /// from the catch blocks below without throwing a second exception.
        /// </summary>
        private static void DiagError(string msg)
        {
            try { ErrorLog.Error("MultiShadesTileV2: " + msg); } catch { }
        }

        /// <summary>
        /// Order matters here: the default names and visibility are filled in first because
        /// BuildUiXml and the closing SyncProgrammables call read them. Any exception is logged
        /// with its stack trace and rethrown, so construction fails instead of leaving a half-built
        /// entity.
        /// </summary>
        public MultiShadesTileV2Entity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            _dataDir = args.DriverDataDirectoryPath;
            _driverId = args.DriverId;

            // _quantity still holds its default of 5 here, so shades 1 to 5 start visible and 6 to
            // 30 hidden.
            for (int i = 0; i < ShadeCount; i++)
            {
                _name[i] = "Shade Name " + (i + 1);
                _visible[i] = (i + 1) <= _quantity;
            }

            try
            {
                // Validate and Apply requests from the configuration framework are forwarded to
                // ApplyConfigurationItems through this delegate.
                DelegateDataDrivenConfigurationController baseController = new DelegateDataDrivenConfigurationController(
                    DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root"),
                    delegate(DataDrivenConfigurationController.ApplyConfigurationAction action,
                             string stepId,
                             IDictionary<string, DriverEntityValue?> values)
                    {
                        return this.ApplyConfigurationItems(action, stepId, values);
                    },
                    null,
                    null);

                // The wrapper is handed GetElementQuantity, so it reads the live _quantity on each
                // call and sees later changes made by ApplyQuantity.
                ConfigurationController = new QuantityFilteringConfigurationController(baseController, GetElementQuantity, "$root");

                UiDefinitionProperty uiProp = UiDefinitionProperty.LoadFromDirectoryIfExists(
                    args.DriverDataDirectoryPath,
                    resources.InitLogger,
                    LogEntryLevel.Debug);

                if (uiProp != null)
                {
                    // The loaded XML string is captured once as the template for every later
                    // rebuild.
                    DriverEntityValue? xmlValue = uiProp.GetValue(null, null);
                    _baseUiXml = (xmlValue != null) ? xmlValue.Value.GetValue<string>() : null;

                    // A cached property reuses the loaded definition and metadata but holds the
                    // patched XML, so later rebuilds just replace its Value.
                    _uiDefinitionProperty = new CachedPropertyInstance(uiProp.Definition, uiProp.Metadata);
                    _uiDefinitionProperty.Value = new DriverEntityValue(BuildUiXml());
                    AddProperty(_uiDefinitionProperty, "extension:uiDefinition", _uiDefinitionProperty);
                }
                else
                {
                    // Without a UI definition the driver still runs its commands and events; only
                    // the tile UI is absent.
                    DiagError("UiDefinition NOT FOUND in data dir '" + (_dataDir ?? "<null>") + "' - tile UI will be missing");
                }

                // Both extension executors are bound to GetCommand as their command-id lookup and
                // are registered under the extension command ids.
                ExtensionDoCommandExecutor doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, resources.Logger);
                AddCommand(this, "extension:doCommand", doCommandExecutor);

                ExtensionSetPropertyValueExecutor setPropertyExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger);
                AddCommand(this, "extension:setPropertyValue", setPropertyExecutor);

                // A null list means no shade counts as renamed, so this registers the defaults:
                // shades 1 to 5, the all-shades group and the stop pairs. The returned change flag
                // is discarded here.
                SyncProgrammables(null);
            }
            catch (Exception ex)
            {
                DiagError("ctor FAILED: " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace);
                // Rethrowing keeps the constructor failure visible to the host after logging it.
                throw;
            }
        }

        /// <summary>
        /// Assigned once in the constructor; the wrapped controller routes configuration into
        /// ApplyConfigurationItems.
        /// </summary>
        internal IDriverConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Read by the quantity-filtering controller each time it needs the current shade quantity.
        /// </summary>
        private int GetElementQuantity()
        {
            return _quantity;
        }

        public override void Dispose()
        {
            // The pending trial countdown is cancelled before the base entity is disposed.
            StopTrialTimer();
            base.Dispose();
        }

        // ---- UI-bound properties: values only (no events) --------------

        [EntityProperty(Id = "shade1SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade1SubheaderLabel
        {
            // Goes through ShadeLabel, so the tile shows the unlicensed text instead of the name
            // when inactive; PushAll sends updates under this same property id.
            get { return ShadeLabel(1); }
        }

        /// <summary>
        /// These visibility properties exist for all thirty shades whatever the quantity; only the
        /// value changes, true for shades numbered up to _quantity.
        /// </summary>
        [EntityProperty(Id = "shade1Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade1Visible
        {
            // Index 0 is shade 1; each ShadeNVisible getter reads _visible[N-1].
            get { return _visible[0]; }
        }

        [EntityProperty(Id = "shade2SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade2SubheaderLabel
        {
            get { return ShadeLabel(2); }
        }

        [EntityProperty(Id = "shade2Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade2Visible
        {
            get { return _visible[1]; }
        }

        [EntityProperty(Id = "shade3SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade3SubheaderLabel
        {
            get { return ShadeLabel(3); }
        }

        [EntityProperty(Id = "shade3Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade3Visible
        {
            get { return _visible[2]; }
        }

        [EntityProperty(Id = "shade4SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade4SubheaderLabel
        {
            get { return ShadeLabel(4); }
        }

        [EntityProperty(Id = "shade4Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade4Visible
        {
            get { return _visible[3]; }
        }

        [EntityProperty(Id = "shade5SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade5SubheaderLabel
        {
            get { return ShadeLabel(5); }
        }

        [EntityProperty(Id = "shade5Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade5Visible
        {
            get { return _visible[4]; }
        }

        [EntityProperty(Id = "shade6SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade6SubheaderLabel
        {
            get { return ShadeLabel(6); }
        }

        [EntityProperty(Id = "shade6Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade6Visible
        {
            get { return _visible[5]; }
        }

        [EntityProperty(Id = "shade7SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade7SubheaderLabel
        {
            get { return ShadeLabel(7); }
        }

        [EntityProperty(Id = "shade7Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade7Visible
        {
            get { return _visible[6]; }
        }

        [EntityProperty(Id = "shade8SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade8SubheaderLabel
        {
            get { return ShadeLabel(8); }
        }

        [EntityProperty(Id = "shade8Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade8Visible
        {
            get { return _visible[7]; }
        }

        [EntityProperty(Id = "shade9SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade9SubheaderLabel
        {
            get { return ShadeLabel(9); }
        }

        [EntityProperty(Id = "shade9Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade9Visible
        {
            get { return _visible[8]; }
        }

        [EntityProperty(Id = "shade10SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade10SubheaderLabel
        {
            get { return ShadeLabel(10); }
        }

        [EntityProperty(Id = "shade10Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade10Visible
        {
            get { return _visible[9]; }
        }

        [EntityProperty(Id = "shade11SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade11SubheaderLabel
        {
            get { return ShadeLabel(11); }
        }

        [EntityProperty(Id = "shade11Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade11Visible
        {
            get { return _visible[10]; }
        }

        [EntityProperty(Id = "shade12SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade12SubheaderLabel
        {
            get { return ShadeLabel(12); }
        }

        [EntityProperty(Id = "shade12Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade12Visible
        {
            get { return _visible[11]; }
        }

        [EntityProperty(Id = "shade13SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade13SubheaderLabel
        {
            get { return ShadeLabel(13); }
        }

        [EntityProperty(Id = "shade13Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade13Visible
        {
            get { return _visible[12]; }
        }

        [EntityProperty(Id = "shade14SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade14SubheaderLabel
        {
            get { return ShadeLabel(14); }
        }

        [EntityProperty(Id = "shade14Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade14Visible
        {
            get { return _visible[13]; }
        }

        [EntityProperty(Id = "shade15SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade15SubheaderLabel
        {
            get { return ShadeLabel(15); }
        }

        [EntityProperty(Id = "shade15Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade15Visible
        {
            get { return _visible[14]; }
        }

        [EntityProperty(Id = "shade16SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade16SubheaderLabel
        {
            get { return ShadeLabel(16); }
        }

        [EntityProperty(Id = "shade16Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade16Visible
        {
            get { return _visible[15]; }
        }

        [EntityProperty(Id = "shade17SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade17SubheaderLabel
        {
            get { return ShadeLabel(17); }
        }

        [EntityProperty(Id = "shade17Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade17Visible
        {
            get { return _visible[16]; }
        }

        [EntityProperty(Id = "shade18SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade18SubheaderLabel
        {
            get { return ShadeLabel(18); }
        }

        [EntityProperty(Id = "shade18Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade18Visible
        {
            get { return _visible[17]; }
        }

        [EntityProperty(Id = "shade19SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade19SubheaderLabel
        {
            get { return ShadeLabel(19); }
        }

        [EntityProperty(Id = "shade19Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade19Visible
        {
            get { return _visible[18]; }
        }

        [EntityProperty(Id = "shade20SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade20SubheaderLabel
        {
            get { return ShadeLabel(20); }
        }

        [EntityProperty(Id = "shade20Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade20Visible
        {
            get { return _visible[19]; }
        }

        [EntityProperty(Id = "shade21SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade21SubheaderLabel
        {
            get { return ShadeLabel(21); }
        }

        [EntityProperty(Id = "shade21Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade21Visible
        {
            get { return _visible[20]; }
        }

        [EntityProperty(Id = "shade22SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade22SubheaderLabel
        {
            get { return ShadeLabel(22); }
        }

        [EntityProperty(Id = "shade22Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade22Visible
        {
            get { return _visible[21]; }
        }

        [EntityProperty(Id = "shade23SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade23SubheaderLabel
        {
            get { return ShadeLabel(23); }
        }

        [EntityProperty(Id = "shade23Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade23Visible
        {
            get { return _visible[22]; }
        }

        [EntityProperty(Id = "shade24SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade24SubheaderLabel
        {
            get { return ShadeLabel(24); }
        }

        [EntityProperty(Id = "shade24Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade24Visible
        {
            get { return _visible[23]; }
        }

        [EntityProperty(Id = "shade25SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade25SubheaderLabel
        {
            get { return ShadeLabel(25); }
        }

        [EntityProperty(Id = "shade25Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade25Visible
        {
            get { return _visible[24]; }
        }

        [EntityProperty(Id = "shade26SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade26SubheaderLabel
        {
            get { return ShadeLabel(26); }
        }

        [EntityProperty(Id = "shade26Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade26Visible
        {
            get { return _visible[25]; }
        }

        [EntityProperty(Id = "shade27SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade27SubheaderLabel
        {
            get { return ShadeLabel(27); }
        }

        [EntityProperty(Id = "shade27Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade27Visible
        {
            get { return _visible[26]; }
        }

        [EntityProperty(Id = "shade28SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade28SubheaderLabel
        {
            get { return ShadeLabel(28); }
        }

        [EntityProperty(Id = "shade28Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade28Visible
        {
            get { return _visible[27]; }
        }

        [EntityProperty(Id = "shade29SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade29SubheaderLabel
        {
            get { return ShadeLabel(29); }
        }

        [EntityProperty(Id = "shade29Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade29Visible
        {
            get { return _visible[28]; }
        }

        [EntityProperty(Id = "shade30SubheaderLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Shade30SubheaderLabel
        {
            // Same pattern as shade 1; with the default quantity of 5 this label is still served,
            // but shade30Visible reports false.
            get { return ShadeLabel(30); }
        }

        [EntityProperty(Id = "shade30Visible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Shade30Visible
        {
            // True only when _quantity is 30.
            get { return _visible[29]; }
        }

        [EntityProperty(Id = "stopVisible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool StopVisible
        {
            // The same flag that decides whether stop events and commands are registered, so the
            // button and the programmable stop entries appear and vanish together.
            get { return _stopEnabled; }
        }

        [EntityProperty(Id = "mainPageTitle")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string MainPageTitle
        {
            // Not gated by the license; an apply that supplies a null title stores an empty
            // string.
            get { return _mainPageTitle; }
        }

        /// <summary>
        /// n is 1-based and unchecked here; callers pass 1 to 30, so n = 1 reads _name[0].
        /// </summary>
        private string ShadeLabel(int n)
        {
            if (!IsActive())
                return UnlicensedStatus;
            return _name[n - 1];
        }

        // ---- Stateless programmable commands (always registered) ---------

        [EntityCommand(Id = "allShadesClose")]
        public void AllShadesCloseCmd()
        {
            // The attribute-declared commands exist regardless of quantity or the stop option, and
            // each one only forwards to the gated helper below.
            AllShadesClose();
        }

        [EntityCommand(Id = "allShadesStop")]
        public void AllShadesStopCmd()
        {
            // Callable even when the stop option is off; it still raises allShadesStopEvent while
            // active.
            AllShadesStop();
        }

        [EntityCommand(Id = "allShadesOpen")]
        public void AllShadesOpenCmd()
        {
            AllShadesOpen();
        }

        [EntityCommand(Id = "shade1Close")]
        public void Shade1Close()
        {
            // Per-shade commands pass their fixed shade number; shade1Close raises
            // shade1CloseEvent.
            ShadeClose(1);
        }

        [EntityCommand(Id = "shade1Stop")]
        public void Shade1Stop()
        {
            ShadeStop(1);
        }

        [EntityCommand(Id = "shade1Open")]
        public void Shade1Open()
        {
            ShadeOpen(1);
        }

        [EntityCommand(Id = "shade2Close")]
        public void Shade2Close()
        {
            ShadeClose(2);
        }

        [EntityCommand(Id = "shade2Stop")]
        public void Shade2Stop()
        {
            ShadeStop(2);
        }

        [EntityCommand(Id = "shade2Open")]
        public void Shade2Open()
        {
            ShadeOpen(2);
        }

        [EntityCommand(Id = "shade3Close")]
        public void Shade3Close()
        {
            ShadeClose(3);
        }

        [EntityCommand(Id = "shade3Stop")]
        public void Shade3Stop()
        {
            ShadeStop(3);
        }

        [EntityCommand(Id = "shade3Open")]
        public void Shade3Open()
        {
            ShadeOpen(3);
        }

        [EntityCommand(Id = "shade4Close")]
        public void Shade4Close()
        {
            ShadeClose(4);
        }

        [EntityCommand(Id = "shade4Stop")]
        public void Shade4Stop()
        {
            ShadeStop(4);
        }

        [EntityCommand(Id = "shade4Open")]
        public void Shade4Open()
        {
            ShadeOpen(4);
        }

        [EntityCommand(Id = "shade5Close")]
        public void Shade5Close()
        {
            ShadeClose(5);
        }

        [EntityCommand(Id = "shade5Stop")]
        public void Shade5Stop()
        {
            ShadeStop(5);
        }

        [EntityCommand(Id = "shade5Open")]
        public void Shade5Open()
        {
            ShadeOpen(5);
        }

        [EntityCommand(Id = "shade6Close")]
        public void Shade6Close()
        {
            ShadeClose(6);
        }

        [EntityCommand(Id = "shade6Stop")]
        public void Shade6Stop()
        {
            ShadeStop(6);
        }

        [EntityCommand(Id = "shade6Open")]
        public void Shade6Open()
        {
            ShadeOpen(6);
        }

        [EntityCommand(Id = "shade7Close")]
        public void Shade7Close()
        {
            ShadeClose(7);
        }

        [EntityCommand(Id = "shade7Stop")]
        public void Shade7Stop()
        {
            ShadeStop(7);
        }

        [EntityCommand(Id = "shade7Open")]
        public void Shade7Open()
        {
            ShadeOpen(7);
        }

        [EntityCommand(Id = "shade8Close")]
        public void Shade8Close()
        {
            ShadeClose(8);
        }

        [EntityCommand(Id = "shade8Stop")]
        public void Shade8Stop()
        {
            ShadeStop(8);
        }

        [EntityCommand(Id = "shade8Open")]
        public void Shade8Open()
        {
            ShadeOpen(8);
        }

        [EntityCommand(Id = "shade9Close")]
        public void Shade9Close()
        {
            ShadeClose(9);
        }

        [EntityCommand(Id = "shade9Stop")]
        public void Shade9Stop()
        {
            ShadeStop(9);
        }

        [EntityCommand(Id = "shade9Open")]
        public void Shade9Open()
        {
            ShadeOpen(9);
        }

        [EntityCommand(Id = "shade10Close")]
        public void Shade10Close()
        {
            ShadeClose(10);
        }

        [EntityCommand(Id = "shade10Stop")]
        public void Shade10Stop()
        {
            ShadeStop(10);
        }

        [EntityCommand(Id = "shade10Open")]
        public void Shade10Open()
        {
            ShadeOpen(10);
        }

        [EntityCommand(Id = "shade11Close")]
        public void Shade11Close()
        {
            ShadeClose(11);
        }

        [EntityCommand(Id = "shade11Stop")]
        public void Shade11Stop()
        {
            ShadeStop(11);
        }

        [EntityCommand(Id = "shade11Open")]
        public void Shade11Open()
        {
            ShadeOpen(11);
        }

        [EntityCommand(Id = "shade12Close")]
        public void Shade12Close()
        {
            ShadeClose(12);
        }

        [EntityCommand(Id = "shade12Stop")]
        public void Shade12Stop()
        {
            ShadeStop(12);
        }

        [EntityCommand(Id = "shade12Open")]
        public void Shade12Open()
        {
            ShadeOpen(12);
        }

        [EntityCommand(Id = "shade13Close")]
        public void Shade13Close()
        {
            ShadeClose(13);
        }

        [EntityCommand(Id = "shade13Stop")]
        public void Shade13Stop()
        {
            ShadeStop(13);
        }

        [EntityCommand(Id = "shade13Open")]
        public void Shade13Open()
        {
            ShadeOpen(13);
        }

        [EntityCommand(Id = "shade14Close")]
        public void Shade14Close()
        {
            ShadeClose(14);
        }

        [EntityCommand(Id = "shade14Stop")]
        public void Shade14Stop()
        {
            ShadeStop(14);
        }

        [EntityCommand(Id = "shade14Open")]
        public void Shade14Open()
        {
            ShadeOpen(14);
        }

        [EntityCommand(Id = "shade15Close")]
        public void Shade15Close()
        {
            ShadeClose(15);
        }

        [EntityCommand(Id = "shade15Stop")]
        public void Shade15Stop()
        {
            ShadeStop(15);
        }

        [EntityCommand(Id = "shade15Open")]
        public void Shade15Open()
        {
            ShadeOpen(15);
        }

        [EntityCommand(Id = "shade16Close")]
        public void Shade16Close()
        {
            ShadeClose(16);
        }

        [EntityCommand(Id = "shade16Stop")]
        public void Shade16Stop()
        {
            ShadeStop(16);
        }

        [EntityCommand(Id = "shade16Open")]
        public void Shade16Open()
        {
            ShadeOpen(16);
        }

        [EntityCommand(Id = "shade17Close")]
        public void Shade17Close()
        {
            ShadeClose(17);
        }

        [EntityCommand(Id = "shade17Stop")]
        public void Shade17Stop()
        {
            ShadeStop(17);
        }

        [EntityCommand(Id = "shade17Open")]
        public void Shade17Open()
        {
            ShadeOpen(17);
        }

        [EntityCommand(Id = "shade18Close")]
        public void Shade18Close()
        {
            ShadeClose(18);
        }

        [EntityCommand(Id = "shade18Stop")]
        public void Shade18Stop()
        {
            ShadeStop(18);
        }

        [EntityCommand(Id = "shade18Open")]
        public void Shade18Open()
        {
            ShadeOpen(18);
        }

        [EntityCommand(Id = "shade19Close")]
        public void Shade19Close()
        {
            ShadeClose(19);
        }

        [EntityCommand(Id = "shade19Stop")]
        public void Shade19Stop()
        {
            ShadeStop(19);
        }

        [EntityCommand(Id = "shade19Open")]
        public void Shade19Open()
        {
            ShadeOpen(19);
        }

        [EntityCommand(Id = "shade20Close")]
        public void Shade20Close()
        {
            ShadeClose(20);
        }

        [EntityCommand(Id = "shade20Stop")]
        public void Shade20Stop()
        {
            ShadeStop(20);
        }

        [EntityCommand(Id = "shade20Open")]
        public void Shade20Open()
        {
            ShadeOpen(20);
        }

        [EntityCommand(Id = "shade21Close")]
        public void Shade21Close()
        {
            ShadeClose(21);
        }

        [EntityCommand(Id = "shade21Stop")]
        public void Shade21Stop()
        {
            ShadeStop(21);
        }

        [EntityCommand(Id = "shade21Open")]
        public void Shade21Open()
        {
            ShadeOpen(21);
        }

        [EntityCommand(Id = "shade22Close")]
        public void Shade22Close()
        {
            ShadeClose(22);
        }

        [EntityCommand(Id = "shade22Stop")]
        public void Shade22Stop()
        {
            ShadeStop(22);
        }

        [EntityCommand(Id = "shade22Open")]
        public void Shade22Open()
        {
            ShadeOpen(22);
        }

        [EntityCommand(Id = "shade23Close")]
        public void Shade23Close()
        {
            ShadeClose(23);
        }

        [EntityCommand(Id = "shade23Stop")]
        public void Shade23Stop()
        {
            ShadeStop(23);
        }

        [EntityCommand(Id = "shade23Open")]
        public void Shade23Open()
        {
            ShadeOpen(23);
        }

        [EntityCommand(Id = "shade24Close")]
        public void Shade24Close()
        {
            ShadeClose(24);
        }

        [EntityCommand(Id = "shade24Stop")]
        public void Shade24Stop()
        {
            ShadeStop(24);
        }

        [EntityCommand(Id = "shade24Open")]
        public void Shade24Open()
        {
            ShadeOpen(24);
        }

        [EntityCommand(Id = "shade25Close")]
        public void Shade25Close()
        {
            ShadeClose(25);
        }

        [EntityCommand(Id = "shade25Stop")]
        public void Shade25Stop()
        {
            ShadeStop(25);
        }

        [EntityCommand(Id = "shade25Open")]
        public void Shade25Open()
        {
            ShadeOpen(25);
        }

        [EntityCommand(Id = "shade26Close")]
        public void Shade26Close()
        {
            ShadeClose(26);
        }

        [EntityCommand(Id = "shade26Stop")]
        public void Shade26Stop()
        {
            ShadeStop(26);
        }

        [EntityCommand(Id = "shade26Open")]
        public void Shade26Open()
        {
            ShadeOpen(26);
        }

        [EntityCommand(Id = "shade27Close")]
        public void Shade27Close()
        {
            ShadeClose(27);
        }

        [EntityCommand(Id = "shade27Stop")]
        public void Shade27Stop()
        {
            ShadeStop(27);
        }

        [EntityCommand(Id = "shade27Open")]
        public void Shade27Open()
        {
            ShadeOpen(27);
        }

        [EntityCommand(Id = "shade28Close")]
        public void Shade28Close()
        {
            ShadeClose(28);
        }

        [EntityCommand(Id = "shade28Stop")]
        public void Shade28Stop()
        {
            ShadeStop(28);
        }

        [EntityCommand(Id = "shade28Open")]
        public void Shade28Open()
        {
            ShadeOpen(28);
        }

        [EntityCommand(Id = "shade29Close")]
        public void Shade29Close()
        {
            ShadeClose(29);
        }

        [EntityCommand(Id = "shade29Stop")]
        public void Shade29Stop()
        {
            ShadeStop(29);
        }

        [EntityCommand(Id = "shade29Open")]
        public void Shade29Open()
        {
            ShadeOpen(29);
        }

        [EntityCommand(Id = "shade30Close")]
        public void Shade30Close()
        {
            ShadeClose(30);
        }

        [EntityCommand(Id = "shade30Stop")]
        public void Shade30Stop()
        {
            ShadeStop(30);
        }

        [EntityCommand(Id = "shade30Open")]
        public void Shade30Open()
        {
            // Shade 30's commands are reachable at any quantity; the helper checks only the
            // license state and the 1..30 range, not _quantity.
            ShadeOpen(30);
        }

        private void AllShadesClose()
        {
            // When neither licensed nor in trial, all group commands return silently without
            // raising anything.
            if (IsActive())
                RaiseShadeEvent("allShadesCloseEvent");
        }

        private void AllShadesStop()
        {
            if (IsActive())
                RaiseShadeEvent("allShadesStopEvent");
        }

        private void AllShadesOpen()
        {
            if (IsActive())
                RaiseShadeEvent("allShadesOpenEvent");
        }

        private void ShadeClose(int n)
        {
            // The range check is against ShadeCount, not _quantity, so shade 12 still raises its
            // event when the quantity is 5.
            if (!IsActive() || n < 1 || n > ShadeCount) return;
            RaiseShadeEvent(CloseEventId(n));
        }

        private void ShadeStop(int n)
        {
            if (!IsActive() || n < 1 || n > ShadeCount) return;
            RaiseShadeEvent(StopEventId(n));
        }

        private void ShadeOpen(int n)
        {
            if (!IsActive() || n < 1 || n > ShadeCount) return;
            RaiseShadeEvent(OpenEventId(n));
        }

        private void RaiseShadeEvent(string eventId)
        {
            try
            {
                // Events carry no payload; only the id tells listeners which shade and action.
                RaiseEntityEvent(new DriverEntityEvent(eventId, default(DriverEntityValue?)));
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so a command that returns normally does
                // not prove the event was raised.
                DiagError("RaiseShadeEvent(" + eventId + ") FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Event ids and command ids differ only by their "Event" or "Op" suffix; for n = 7 these
        /// give shade7CloseEvent and shade7CloseOp. Registration and removal must use the same
        /// helpers so the ids match.
        /// </summary>
        private static string CloseEventId(int n) { return "shade" + n + "CloseEvent"; }
        private static string StopEventId(int n)  { return "shade" + n + "StopEvent";  }
        private static string OpenEventId(int n)  { return "shade" + n + "OpenEvent";  }
        private static string CloseOpId(int n)    { return "shade" + n + "CloseOp";    }
        private static string StopOpId(int n)     { return "shade" + n + "StopOp";     }
        private static string OpenOpId(int n)    { return "shade" + n + "OpenOp";     }

        /// <summary>
        /// "D2" zero-pads the number: n = 7 gives "Shade 07: ", so friendly names sort in shade
        /// order.
        /// </summary>
        private static string NamePrefix(int n) { return "Shade " + n.ToString("D2") + ": "; }

        // ---- Change-driven rebinding ------------------------------------

        private bool SyncProgrammables(ICollection<int> changedNames)
        {
            // Set whenever anything is added or removed; the caller raises a definition-changed
            // event only when this comes back true.
            bool structuralChange = false;
            // The group entries make sense only with two or more shades; dropping to a quantity of
            // 1 removes them.
            bool wantAllShades = _quantity >= 2;

            // Three cases: register the group (which also adds its stop pair when enabled),
            // unregister it (which also removes its stop pair), or, when it already exists, only
            // bring its stop pair in line with _stopEnabled.
            if (wantAllShades && !_allShadesRegistered)
            {
                RegisterAllShades();
                structuralChange = true;
            }
            else if (!wantAllShades && _allShadesRegistered)
            {
                UnregisterAllShades();
                structuralChange = true;
            }
            else if (wantAllShades && _allShadesRegistered)
            {
                if (_stopEnabled && !_allShadesStopRegistered)
                {
                    RegisterAllShadesStop();
                    structuralChange = true;
                }
                else if (!_stopEnabled && _allShadesStopRegistered)
                {
                    UnregisterAllShadesStop();
                    structuralChange = true;
                }
            }

            // Example: with quantity 5, shades 1 to 5 are kept or registered and any of 6 to 30
            // still registered are removed.
            for (int i = 1; i <= ShadeCount; i++)
            {
                bool wantRegistered = (i <= _quantity);
                bool isRegistered = _shadeRegistered[i - 1];

                if (wantRegistered)
                {
                    // A renamed shade is rebuilt wholesale because its friendly names embed the
                    // name; RegisterShade also handles stop, so the stop-only branch is skipped
                    // for it.
                    if (!isRegistered || (changedNames != null && changedNames.Contains(i)))
                    {
                        RegisterShade(i);
                        structuralChange = true;
                    }
                    else if (_stopEnabled != _shadeStopRegistered[i - 1])
                    {
                        // An existing, unrenamed shade whose stop registration disagrees with the
                        // option gets only its stop pair added or removed.
                        if (_stopEnabled)
                            RegisterStop(i);
                        else
                            UnregisterStop(i);
                        structuralChange = true;
                    }
                }
                else if (isRegistered)
                {
                    // Shades above the quantity lose all their events and commands, stop included.
                    UnregisterShade(i);
                    structuralChange = true;
                }
            }

            return structuralChange;
        }

        /// <summary>
        /// Removes any existing entries first so re-adding never collides with old ids. The stop
        /// flag is reset to false before RegisterStop, whose guard would otherwise skip adding it.
        /// </summary>
        private void RegisterShade(int n)
        {
            UnregisterShade(n);
            string prefix = NamePrefix(n) + _name[n - 1];
            AddShadeEvent(CloseEventId(n), prefix + " Close");
            AddShadeEvent(OpenEventId(n), prefix + " Open");
            // Commands route back through ShadeClose and ShadeOpen, so the license gate and range
            // check apply to programmed calls too.
            AddShadeCommand(CloseOpId(n), prefix + " Close", () => ShadeClose(n));
            AddShadeCommand(OpenOpId(n), prefix + " Open", () => ShadeOpen(n));
            // Flags are set even if an add failed inside the helpers, since those failures are
            // only logged.
            _shadeRegistered[n - 1] = true;
            _shadeStopRegistered[n - 1] = false;
            if (_stopEnabled)
                RegisterStop(n);
        }

        private void RegisterStop(int n)
        {
            // Idempotent: a second call for an already registered stop pair does nothing.
            if (_shadeStopRegistered[n - 1])
                return;
            string prefix = NamePrefix(n) + _name[n - 1];
            AddShadeEvent(StopEventId(n), prefix + " Stop");
            AddShadeCommand(StopOpId(n), prefix + " Stop", () => ShadeStop(n));
            _shadeStopRegistered[n - 1] = true;
        }

        private void UnregisterStop(int n)
        {
            // Nothing to remove when the stop pair was never registered.
            if (!_shadeStopRegistered[n - 1])
                return;
            RemoveShadeEvent(StopEventId(n));
            RemoveShadeCommand(StopOpId(n));
            _shadeStopRegistered[n - 1] = false;
        }

        private void UnregisterShade(int n)
        {
            // A shade that is not registered is left alone, so callers such as RegisterShade may
            // call this unconditionally.
            if (!_shadeRegistered[n - 1])
                return;
            // The stop pair goes first, so the stop flag is also cleared when the shade is
            // removed.
            UnregisterStop(n);
            RemoveShadeEvent(CloseEventId(n));
            RemoveShadeEvent(OpenEventId(n));
            RemoveShadeCommand(CloseOpId(n));
            RemoveShadeCommand(OpenOpId(n));
            _shadeRegistered[n - 1] = false;
        }

        private void RegisterAllShades()
        {
            // Same remove-then-add pattern as RegisterShade, so repeated calls cannot duplicate
            // the group ids.
            UnregisterAllShades();
            AddShadeEvent("allShadesCloseEvent", "All Shades Close");
            AddShadeEvent("allShadesOpenEvent", "All Shades Open");
            AddShadeCommand("allShadesCloseOp", "All Shades Close", () => AllShadesClose());
            AddShadeCommand("allShadesOpenOp", "All Shades Open", () => AllShadesOpen());
            _allShadesRegistered = true;
            // Cleared before the conditional RegisterAllShadesStop call so its guard does not skip
            // it.
            _allShadesStopRegistered = false;
            if (_stopEnabled)
                RegisterAllShadesStop();
        }

        private void RegisterAllShadesStop()
        {
            if (_allShadesStopRegistered)
                return;
            AddShadeEvent("allShadesStopEvent", "All Shades Stop");
            AddShadeCommand("allShadesStopOp", "All Shades Stop", () => AllShadesStop());
            _allShadesStopRegistered = true;
        }

        private void UnregisterAllShadesStop()
        {
            if (!_allShadesStopRegistered)
                return;
            RemoveShadeEvent("allShadesStopEvent");
            RemoveShadeCommand("allShadesStopOp");
            _allShadesStopRegistered = false;
        }

        private void UnregisterAllShades()
        {
            if (!_allShadesRegistered)
                return;
            // The group stop pair is removed with the rest, keeping both group flags consistent.
            UnregisterAllShadesStop();
            RemoveShadeEvent("allShadesCloseEvent");
            RemoveShadeEvent("allShadesOpenEvent");
            RemoveShadeCommand("allShadesCloseOp");
            RemoveShadeCommand("allShadesOpenOp");
            _allShadesRegistered = false;
        }

        private void RemoveShadeEvent(string id)
        {
            // A failed removal is only logged; callers still clear their registration flag
            // afterwards.
            try { RemoveEvent(id); }
            catch (Exception ex) { DiagError("RemoveEvent(" + id + ") FAILED: " + ex.Message); }
        }

        private void RemoveShadeCommand(string id)
        {
            try { RemoveCommand(id); }
            catch (Exception ex) { DiagError("RemoveCommand(" + id + ") FAILED: " + ex.Message); }
        }

        /// <summary>
        /// Builds an event with no properties and the given friendly name, registered under the
        /// same id that RaiseShadeEvent later raises.
        /// </summary>
        private void AddShadeEvent(string id, string friendlyName)
        {
            try
            {
                Dictionary<string, DriverEntityPropertyDefinition> eventProps =
                    new Dictionary<string, DriverEntityPropertyDefinition>();
                DriverEntityEventDefinition def = new DriverEntityEventDefinition(
                    eventProps, new DriverEntityLocalizedString(friendlyName, null));

                DriverEntityEventMetadata meta = new DriverEntityEventMetadata(true, null);
                ManuallyRaisedEventInstance instance = new ManuallyRaisedEventInstance(id, def, meta);

                AddEvent(this, id, instance);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a single failed registration does not abort
                // the rest of SyncProgrammables.
                DiagError("AddShadeEvent(" + id + ") FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a parameterless command whose handler ignores its arguments, runs the supplied
        /// action and then reports a result through the callback.
        /// </summary>
        private void AddShadeCommand(string id, string friendlyName, Action action)
        {
            try
            {
                Dictionary<string, DriverEntityParameterDefinition> cmdParams =
                    new Dictionary<string, DriverEntityParameterDefinition>();
                DriverEntityCommandDefinition def = new DriverEntityCommandDefinition(
                    cmdParams, null, null, new DriverEntityLocalizedString(friendlyName, null));

                DriverEntityCommandMetadata meta = new DriverEntityCommandMetadata(true, false);

                DelegateCommandInstance.ExecuteMethod execute =
                    delegate(string commandId, object instance,
                        IDictionary<string, DriverEntityValue> cmdArgs,
                        EntityTypeLookup typeLookup,
                        Action<DriverEntityCommandResult> resultCallback)
                    {
                        // The action runs synchronously, so the result callback fires only after
                        // the event has been raised or skipped.
                        action();
                        // A caller that passes no callback simply gets no result.
                        if (resultCallback != null)
                            resultCallback(new DriverEntityCommandResult(false, default(DriverEntityValue?)));
                    };

                // The command declares no events it sends.
                string[] sendsEvents = new string[0];
                DelegateCommandInstance instance = new DelegateCommandInstance(
                    id, def, meta, execute, sendsEvents);

                AddCommand(this, id, instance);
            }
            catch (Exception ex)
            {
                DiagError("AddShadeCommand(" + id + ") FAILED: " + ex.Message);
            }
        }

        private void PushAll()
        {
            // Batching groups the title, stop flag and all sixty per-shade values into one update
            // for the framework.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                NotifyPropertyChanged("mainPageTitle", new DriverEntityValue(_mainPageTitle));
                NotifyPropertyChanged("stopVisible", new DriverEntityValue(_stopEnabled));
                // All thirty shades are pushed, hidden ones included; labels go through
                // ShadeLabel, so after trial expiry every label becomes the unlicensed text.
                for (int i = 1; i <= ShadeCount; i++)
                {
                    NotifyPropertyChanged(
                        "shade" + i + "SubheaderLabel", new DriverEntityValue(ShadeLabel(i)));
                    NotifyPropertyChanged(
                        "shade" + i + "Visible", new DriverEntityValue(_visible[i - 1]));
                }
            }
        }

        /// <summary>
        /// Clamps and applies the quantity: q = 0 becomes 1, q = 45 becomes 30, and q = 12 makes
        /// shades 1 to 12 visible.
        /// </summary>
        private void ApplyQuantity(int q)
        {
            if (q < 1) q = 1;
            if (q > ShadeCount) q = ShadeCount;
            _quantity = q;
            for (int i = 0; i < ShadeCount; i++)
                _visible[i] = (i + 1) <= q;
        }

        /// <summary>
        /// Clones the base UI XML and patches the &lt;tile&gt; element with showinhomepage/showinroompage attributes.
        /// </summary>
        private string BuildUiXml()
        {
            // A null or empty template is returned unchanged, and RefreshUiDefinition then skips
            // the update.
            if (string.IsNullOrEmpty(_baseUiXml))
                return _baseUiXml;

            try
            {
                // Parsing from the stored template on each call means the result reflects only the
                // current show flags.
                XDocument doc = XDocument.Parse(_baseUiXml);
                // The first tile element anywhere in the document is the one patched.
                XElement tile = doc.Descendants("tile").FirstOrDefault();
                if (tile == null)
                {
                    DiagError("BuildUiXml: no <tile> element in UI XML");
                    return _baseUiXml;
                }

                // Only attributes already present are changed; a missing attribute is not added.
                XAttribute homeAttr = tile.Attribute("showinhomepage");
                if (homeAttr != null)
                    homeAttr.SetValue(_showInHome ? "#true" : "#false");

                XAttribute roomAttr = tile.Attribute("showinroompage");
                if (roomAttr != null)
                    roomAttr.SetValue(_showInRoom ? "#true" : "#false");

                return doc.ToString();
            }
            catch (Exception ex)
            {
                // Any parse or patch failure falls back to the unpatched template, so the UI stays
                // available.
                DiagError("BuildUiXml FAILED: " + ex.Message);
                return _baseUiXml;
            }
        }

        /// <summary>
        /// Rebuilds the uiDefinition property value with current configuration and optionally notifies.
        /// </summary>
        private void RefreshUiDefinition(bool notify)
        {
            if (_uiDefinitionProperty == null)
                return;
            string newXml = BuildUiXml();
            // An empty result leaves the previous property value in place.
            if (string.IsNullOrEmpty(newXml))
                return;
            _uiDefinitionProperty.Value = new DriverEntityValue(newXml);
            // The first apply stores the value without a change notification; later applies also
            // announce it.
            if (notify)
                NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(newXml));
        }

        /// <summary>
        /// Validate and Apply take the same path, so both read and store the values. Steps run in a
        /// fixed order: read values, verify the license, initialize or push properties, refresh the
        /// UI XML, then sync programmables. Any other action does nothing and returns null.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                switch (action)
                {
                    case DataDrivenConfigurationController.ApplyConfigurationAction.Validate:
                    case DataDrivenConfigurationController.ApplyConfigurationAction.Apply:
                        // Captured before InitializeEntity sets _initialized, so the UI refresh
                        // below can tell the first apply from later ones.
                        bool isFirstApply = !_initialized;

                        // Collects shades whose names really changed, so SyncProgrammables
                        // rebuilds only those.
                        List<int> changedNames = new List<int>();

                        DriverEntityValue? licenseValue;
                        // Every key is optional: a missing or valueless entry keeps the previous
                        // value, and a null string becomes empty.
                        if (values.TryGetValue("LicenseKey", out licenseValue) && licenseValue.HasValue)
                        {
                            string licenseString = licenseValue.Value.GetValue<string>();
                            _licenseKey = licenseString ?? "";
                        }

                        DriverEntityValue? titleValue;
                        if (values.TryGetValue("MainPageTitle", out titleValue) &&
                            titleValue.HasValue)
                        {
                            _mainPageTitle = titleValue.Value.GetValue<string>() ?? "";
                        }

                        DriverEntityValue? showHomeValue;
                        if (values.TryGetValue("ShowInHome", out showHomeValue) && showHomeValue.HasValue)
                            _showInHome = showHomeValue.Value.GetValue<bool>();

                        DriverEntityValue? showRoomValue;
                        if (values.TryGetValue("ShowInRoom", out showRoomValue) && showRoomValue.HasValue)
                            _showInRoom = showRoomValue.Value.GetValue<bool>();

                        DriverEntityValue? stopValue;
                        if (values.TryGetValue("ShowStopButton", out stopValue) && stopValue.HasValue)
                        {
                            _stopEnabled = stopValue.Value.GetValue<bool>();
                        }

                        DriverEntityValue? quantityValue;
                        if (values.TryGetValue("ShadeQuantity", out quantityValue) &&
                            quantityValue.HasValue)
                        {
                            // ReadInt falls back to the current quantity when unreadable, so a bad
                            // value leaves the quantity unchanged; "12" gives 12, then
                            // ApplyQuantity clamps it.
                            ApplyQuantity(ReadInt(quantityValue.Value, _quantity));
                        }

                        for (int i = 1; i <= ShadeCount; i++)
                        {
                            DriverEntityValue? nameValue;
                            if (values.TryGetValue("ShadeNameProperty" + i, out nameValue) &&
                                nameValue.HasValue)
                            {
                                // A null name restores the default, such as "Shade Name 3".
                                string name = nameValue.Value.GetValue<string>()
                                    ?? ("Shade Name " + i);
                                // Unchanged names are skipped, so resending the same configuration
                                // causes no rebuild and no definition-changed event.
                                if (name == _name[i - 1])
                                    continue;
                                _name[i - 1] = name;
                                changedNames.Add(i);
                            }
                        }

                        // The key is re-verified against the processor MAC on every apply; an
                        // empty key is rejected without reading the MAC.
                        _isLicensed = !string.IsNullOrEmpty(_licenseKey) && VerifyLicenseKey(_licenseKey);
                        if (_isLicensed)
                        {
                            // Licensed: the countdown is stopped and the trial flag kept true.
                            _isTrialActive = true;
                            StopTrialTimer();
                        }
                        else if (_initialized)
                        {
                            // Unlicensed after the first apply: the trial is marked active again
                            // and the countdown set back to the full two hours.
                            RestartTrial();
                        }

                        // The first apply starts the trial inside InitializeEntity; later applies
                        // only push the updated values.
                        if (!_initialized)
                            InitializeEntity();
                        else
                            PushAll();

                        RefreshUiDefinition(!isFirstApply);

                        // Runs last so registration sees the new names, quantity and stop option.
                        if (SyncProgrammables(changedNames))
                        {
                            try
                            {
                                // A failure to announce the new definition is logged, but the
                                // configuration still counts as applied.
                                RaiseDefinitionChangedEvent();
                            }
                            catch (Exception defEx)
                            {
                                DiagError("RaiseDefinitionChangedEvent FAILED: " + defEx.Message);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagError("ApplyConfigurationItems FAILED: " + ex.GetType().Name + ": " +
                    ex.Message + " | " + ex.StackTrace);
                // Reports one general message with no per-item errors.
                return new ConfigurationItemErrors(null,
                    "Failed to apply configuration: " + ex.Message);
            }
            // Null means the configuration was accepted.
            return null;
        }

        private void InitializeEntity()
        {
            // Set before PushAll so any reentry during the push sees the entity as initialized.
            _initialized = true;
            PushAll();
            // Skipped when the key was already valid on this first apply.
            StartTrialTimer();
        }

        /// <summary>
        /// Tries a numeric value read as long and narrowed to int, then a string parsed as an int,
        /// and otherwise returns the fallback: the string "7" gives 7, "abc" gives the fallback.
        /// </summary>
        private static int ReadInt(DriverEntityValue value, int fallback)
        {
            try { return (int)value.GetValue<long>(); } catch { }
            try
            {
                int i;
                if (int.TryParse(value.GetValue<string>(), out i)) return i;
            }
            catch { }
            return fallback;
        }

        // ---- Licensing and trial --------------------------------------------

        private bool IsActive()
        {
            // The single gate for labels and every command: true while licensed or while the trial
            // has not expired.
            return _isLicensed || _isTrialActive;
        }

        /// <summary>
        /// Replaces any existing timer with a fresh one-shot timer; Timeout.Infinite as the period
        /// means it fires once, after TrialMilliseconds.
        /// </summary>
        private void StartTrialTimer()
        {
            // A licensed entity never starts a trial.
            if (_isLicensed) return;
            lock (_trialLock)
            {
                if (_trialTimer != null)
                    _trialTimer.Dispose();
                _trialTimer = new System.Threading.Timer(
                    OnTrialExpired, null, TrialMilliseconds, Timeout.Infinite);
            }
            _isTrialActive = true;
        }

        private void StopTrialTimer()
        {
            // Cleared to null so Start or Restart can tell that no timer exists and create a new
            // one.
            lock (_trialLock)
            {
                if (_trialTimer != null)
                {
                    _trialTimer.Dispose();
                    _trialTimer = null;
                }
            }
        }

        /// <summary>
        /// Reuses the existing timer by rescheduling it to the full two hours, or creates one when
        /// it was stopped.
        /// </summary>
        private void RestartTrial()
        {
            if (_isLicensed) return;
            _isTrialActive = true;
            lock (_trialLock)
            {
                if (_trialTimer != null)
                    _trialTimer.Change(TrialMilliseconds, Timeout.Infinite);
                else
                    _trialTimer = new System.Threading.Timer(OnTrialExpired, null, TrialMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread; after this, labels read the unlicensed text and every shade
        /// command returns without raising events.
        /// </summary>
        private void OnTrialExpired(object userSpecific)
        {
            _isTrialActive = false;
            // Re-pushing lets the panel show the unlicensed labels without waiting for another
            // configuration apply.
            if (!_isLicensed)
                PushAll();
        }

        /// <summary>
        /// Verify the entered key against the MAC address of the
        /// processor's first Ethernet adapter.
        /// </summary>
        private bool VerifyLicenseKey(string key)
        {
            // Reads the MAC of adapter 0 on every verification; an empty result means no key can
            // match.
            string macAddress = CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS,
                (short)0);

            if (string.IsNullOrEmpty(macAddress))
                return false;

            try
            {
                string normalizedKey = NormalizeLicenseKey(key);
                string expected = GenerateUserFriendlyLicense(LicenseSecret, macAddress);
                // Both sides are already uppercase, and the comparison ignores case anyway.
                return string.Equals(normalizedKey, expected, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure during normalization or hashing counts as unlicensed.
                return false;
            }
        }

        /// <summary>
        /// Normalize a license key by removing dashes, trimming surrounding
        /// whitespace and uppercasing.
        /// </summary>
        private static string NormalizeLicenseKey(string key)
        {
            // Dashes go before trimming, so "abcd-efgh " becomes "ABCDEFGH"; spaces inside the key
            // are kept and will fail the match.
            return key.Replace("-", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Computes HMACSHA256 of the MAC, then encodes to base32 (32 chars).
        /// </summary>
        private static string GenerateUserFriendlyLicense(string secret, string mac)
        {
            // The HMAC is keyed with the UTF-8 bytes of the secret and run over the MAC string
            // exactly as returned, so its formatting and case change the result.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(
                System.Text.Encoding.UTF8.GetBytes(secret)))
            {
                byte[] hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(mac));

                // A bit buffer: value holds pending bits and bits counts how many low bits are
                // still unconsumed.
                var sb = new System.Text.StringBuilder();
                int bits = 0;
                int value = 0;

                foreach (byte b in hash)
                {
                    // Each byte adds eight bits; higher bits left behind in value are harmless
                    // because every index below is masked with 31.
                    value = (value << 8) | b;
                    bits += 8;

                    while (bits >= 5)
                    {
                        // Emits one character per complete 5-bit group, most significant first; 32
                        // hash bytes give 256 bits, so 51 characters come out here with 1 bit left
                        // over.
                        sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[(value >> (bits - 5)) & 31]);
                        bits -= 5;
                    }
                }

                if (bits > 0)
                    sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[(value << (5 - bits)) & 31]);

                string result = sb.ToString().TrimEnd('=').ToUpperInvariant();
                // Keys are exactly 32 characters: the 52-character encoding is cut to its first
                // 32.
                return result.Length >= 32 ? result.Substring(0, 32) : result.PadRight(32, 'A');
            }
        }
    }
}
