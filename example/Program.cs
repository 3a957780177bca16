// The example host: does the driver host's part and no more. It loads the driver through its
// entry point, with the data folder copied beside this program, and reads one command a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.SDK;
using MultiShadesTileV2;

namespace MultiShadesTileV2.Example
{
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any command this switch does not know.
        /// </summary>
        private const string Usage = "commands: apply K=V; K=V | step | step ID K=V; K=V | values | get ID | do ID [K=V; ...] | list | quit";

        public static void Main()
        {
            // The driver reads its data from the Data folder beside the program, and the second
            // argument becomes the source name on each driver log line written to standard error.
            DriverControllerCreationArgs args = new DriverControllerCreationArgs(
                Path.Combine(AppContext.BaseDirectory, "Data"), "MultiShadesTileV2.Example");
            DriverController controller = new MultiShadesTileV2EntryPoint().CreateDriverControllerInstance(args);
            IDriverConfigurationController configuration = controller.ConfigurationController;

            // The handlers are attached before the first command is read, so changes caused by the
            // first apply or command are printed too.
            controller.EntityEventRaised += e => Console.WriteLine("event: " + e.Id);
            controller.PropertiesChanged += changes => Console.WriteLine("changed: " + string.Join("; ", changes.Select(c => c.Key + "=" + c.Value)));
            controller.DefinitionChanged += () => Console.WriteLine("definition changed");
            configuration.ConfigurationListChanged += (sender, e) => Console.WriteLine(
                "configuration list changed: added " + Join(e.AddedItems.Select(i => i.Id)) + ", removed " + Join(e.RemovedItemIds));

            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Splits at the first space: "get Position" gives command "get" and rest
                // "Position", while "values" gives an empty rest.
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (command)
                {
                    case "apply":
                        // Each pair is checked against the items of every step, and remaining
                        // lists each catalog item that still has no stored value, so a complete
                        // apply prints "(none)".
                        ApplyConfigurationResult applied = configuration.ApplyConfiguration(ParsePairs(rest));
                        Console.WriteLine("remaining: " + Join(applied.RemainingConfigurationItemsToSet.Select(i => i.Id)));
                        PrintProblems(applied.InvalidConfigurationItemIdsReceived, applied.ConfigurationErrorsByItemId);
                        break;
                    case "step":
                        // A bare "step" only shows the first step and applies nothing.
                        if (rest.Length == 0)
                        {
                            PrintStep(configuration.GetFirstConfigurationStep());
                            break;
                        }
                        space = rest.IndexOf(' ');
                        string stepId = space < 0 ? rest : rest.Substring(0, space);
                        // Only the named step's items are accepted; ids from other steps are
                        // reported as invalid.
                        ApplyConfigurationStepResult stepped = configuration.ApplyConfigurationStep(
                            stepId, ParsePairs(space < 0 ? "" : rest.Substring(space + 1)));
                        // An unknown step id or the last step both give a null next step, printed
                        // as "no more steps".
                        PrintStep(stepped.NextConfigurationStep);
                        PrintProblems(stepped.InvalidConfigurationItemIdsReceived, stepped.ConfigurationErrorsByItemId);
                        // Set when the step id is unknown or when the driver refused the values.
                        if (stepped.ErrorMessage != null)
                        {
                            Console.WriteLine("error: " + stepped.ErrorMessage);
                        }
                        break;
                    case "values":
                        foreach (KeyValuePair<string, string> value in configuration.GetAllConfigurationValues().ConfigurationSettings)
                        {
                            Console.WriteLine(value.Key + "=" + value.Value);
                        }
                        break;
                    case "get":
                        // Null when no property has that id, which is printed as unknown rather
                        // than as an empty value.
                        DriverEntityValue? property = controller.GetPropertyValue(rest);
                        Console.WriteLine(property.HasValue ? rest + " = " + property.Value : "unknown property: " + rest);
                        break;
                    case "do":
                        space = rest.IndexOf(' ');
                        // Every argument is passed as a string value; no conversion to bool or
                        // long is done here.
                        Dictionary<string, DriverEntityValue> commandArgs = ParsePairs(space < 0 ? "" : rest.Substring(space + 1))
                            .ToDictionary(p => p.Key, p => new DriverEntityValue(p.Value));
                        // The callback prints the outcome; an unknown command id comes back as an
                        // error result whose value is the message.
                        controller.ExecuteCommand(space < 0 ? rest : rest.Substring(0, space), commandArgs,
                            result => Console.WriteLine(result.IsError ? "error: " + result.Value : "done"));
                        break;
                    case "list":
                        // Only the programmable events and commands carry friendly names.
                        foreach (KeyValuePair<string, string> item in controller.GetEventNames().Concat(controller.GetCommandNames()).Where(n => n.Value != null))
                        {
                            Console.WriteLine(item.Key + ": " + item.Value);
                        }
                        break;
                    case "quit":
                        // The controller is disposed here on quit and after the loop at end of
                        // input, so it is disposed either way.
                        controller.Dispose();
                        return;
                    // A blank line is ignored instead of printing the usage.
                    case "":
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            controller.Dispose();
        }

        /// <summary>
        /// Reads "K=V; K=V" into a dictionary; a value keeps any '=' after the first.
        /// </summary>
        private static Dictionary<string, string> ParsePairs(string text)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            // Empty text splits into one empty part without '=', so the result is empty.
            foreach (string part in text.Split(';'))
            {
                int equals = part.IndexOf('=');
                // Parts with no '=' or with nothing before it are skipped; a repeated key keeps
                // its last value, so "a=1; b=x=y; a=2" gives a=2 and b=x=y.
                if (equals > 0)
                {
                    pairs[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                }
            }
            return pairs;
        }

        private static void PrintStep(ConfigurationStep step)
        {
            // Null means there is no step, either after the last one or when the catalog has none.
            Console.WriteLine(step == null ? "no more steps" : "step " + step.Id + ": " + Join(step.ConfigurationItems.Select(i => i.Id)));
        }

        private static void PrintProblems(ICollection<string> invalidIds, IDictionary<string, string> errors)
        {
            // Both arguments may be null, and either is then treated as empty.
            if (invalidIds != null && invalidIds.Count > 0)
            {
                Console.WriteLine("invalid ids: " + Join(invalidIds));
            }
            foreach (KeyValuePair<string, string> error in errors ?? new Dictionary<string, string>())
            {
                Console.WriteLine("error for " + error.Key + ": " + error.Value);
            }
        }

        private static string Join(IEnumerable<string> ids)
        {
            string joined = string.Join(", ", ids);
            // An empty sequence prints "(none)" so the output never ends in an empty list.
            return joined.Length == 0 ? "(none)" : joined;
        }
    }
}
