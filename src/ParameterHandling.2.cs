/*
 * Turns the public fields of a derived class into switches by reflection. ProcessParameters builds
 * one Operation per field, takes each value by position from args, or from app settings when a key
 * with the switch name exists, and parses every value into a staging array. The fields are written
 * only if every value parsed and help was not asked for; any failure returns false. The derived
 * class supplies helpStrings, matched to fields by position, and MakeLogicalUIDefaults, which runs
 * before parsed values reach the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Anagram
{
    class ParameterHandling
    {
        /// <summary>
        /// Index i describes the i-th public field returned by reflection; fields past the end of
        /// the array get placeholder help text.
        /// </summary>
        protected string[] helpStrings;
        /// <summary>
        /// Dictionary key used for a field named exactly "help", so that switch is always looked up
        /// under this name.
        /// </summary>
        protected string helpString = "HELP";
        /// <summary>
        /// Null until the count check fails; error messages concatenate it as it stands.
        /// </summary>
        protected string commandLineError;

        protected ConsoleLog log;

        protected Dictionary<string, Operation> switches;

        public ParameterHandling(ConsoleLog log)
        {
            this.log = log;
        }

        public virtual void ListCommands()
        {
      
        }

        public virtual void MakeLogicalUIDefaults()
        {

        }

        /// <summary>
        /// Pairs each public field with its help string exactly as GetAllSwitches does and logs the
        /// name padded to 30 characters, the help text and the field's current value.
        /// </summary>
        protected void ListDefaultValues()
        {
            int switchNo = 0;

            foreach (var thisVariable in this.GetType().GetFields())
            {
                string variableAsHelp = switchNo >= helpStrings.Count() ? "(sorry - help string not defined)" : helpStrings[switchNo];

                log.Write("   /" + thisVariable.Name.PadRight(30) + variableAsHelp + " (default '" + thisVariable.GetValue(this) + "')");

                switchNo++;
            }
        }

        /// <summary>
        /// Returns true only when the argument count matches, every value parses to its field's
        /// type and help was not requested; only then are the fields updated.
        /// </summary>
        public bool ProcessParameters(string[] args)
        {
            log.Write("*** parameters from command line or Anagram.exe.config ***\n");

            switches = GetAllSwitches();

            // Every switch counts, including those taken from app settings, so with five switches
            // args must hold exactly five entries.
            if (!CheckThatExactlyOneParameterPerSwitch(switches.Count, args.Count()))
            {
                commandLineError = "invalid command line";
                return false;
            }

            // Runs before any parsed value is stored, so it sees the fields' current values.
            MakeLogicalUIDefaults();

            int switchNo = 0;

            string usedValue = string.Empty;

            // Parsed values wait here so that one bad value leaves every field unchanged.
            object[] putative = new object[switches.Count];

            bool isValidParameter;
            string errorMessage;

            foreach (KeyValuePair<string, Operation> thisSwitch in switches)
            {
                string descriptionAndValue = thisSwitch.Value.description + " is '" + thisSwitch.Value.variable + "' ";

                if (thisSwitch.Value.fromCommandLine)
                {
                    descriptionAndValue += "(from command line)";

                    // Args are used by position: the n-th switch in dictionary order takes
                    // args[n], whether or not earlier switches came from app settings.
                    usedValue = args[switchNo];
                }
                else
                {
                    descriptionAndValue += "(from Anagram.exe.config)";

                    // Reached only when GetAllSwitches found this key in app settings.
                    usedValue = GetAppConfigValue(thisSwitch.Key);
                }

                descriptionAndValue = descriptionAndValue.PadRight(55);

                // The expected type is the runtime type of the value captured from the field in
                // GetAllSwitches.
                isValidParameter = ValidParameter(thisSwitch.Value.variable.GetType(), usedValue, commandLineError, out errorMessage, out putative[switchNo]);

                if (isValidParameter)
                    log.Write(descriptionAndValue + " = " + usedValue);
                else
                {
                    log.Write("*** ERROR " + commandLineError + " parameter '" + descriptionAndValue + "'" + errorMessage + " ***");
                    return false;
                }

                switchNo++;
            }

            // A help switch whose captured value is true, or is not a bool at all, stops
            // processing before any field is written.
            if (switches.ContainsKey(helpString) && (switches[helpString].variable as bool? ?? true))
                return false;

            // if we get here, both param counts are same and all params are valid, so set UI vars 

            switchNo = 0;

            foreach (var thisSwitch in switches)
            {
                // Both loops walk the same unchanged dictionary, so switchNo pairs each switch
                // with the value staged for it in putative.
                switch (thisSwitch.Value.variable.GetType().Name)
                {
                    case "Boolean":
                        thisSwitch.Value.variable = (bool)putative[switchNo];
                        break;
                    case "Int32":
                        thisSwitch.Value.variable = (int)putative[switchNo];
                        break;
                    case "Double":
                        thisSwitch.Value.variable = (double)putative[switchNo];
                        break;
                    case "String":
                        thisSwitch.Value.variable = (string)putative[switchNo];
                        break;
                    default:
                        log.Write("*** ERROR parameter variable '" + switchNo + "' is not valid type ***");
                        return false;
                }

                // Description holds the field name, so the field is found again by that name and
                // set to the parsed value.
                this.GetType().GetField(thisSwitch.Value.description).SetValue(this, thisSwitch.Value.variable);

                switchNo++;
            }

            return true;
        }

        /// <summary>
        /// Returns null when app settings has no key of that name, which GetAllSwitches reads as
        /// "take it from the command line".
        /// </summary>
        private string GetAppConfigValue(string appConfigValue)
        {
            return System.Configuration.ConfigurationManager.AppSettings[appConfigValue];
        }

        private bool CheckThatExactlyOneParameterPerSwitch(int noOfSwitches, int noOfParameters)
        {
            return noOfSwitches == noOfParameters;
        }

        /// <summary>
        /// Walks the public fields in reflection order and keys each by its name, or by helpString
        /// for a field named "help". Switches whose name is missing from app settings are marked as
        /// coming from the command line. Adding two fields that map to the same key would make
        /// Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, Operation> GetAllSwitches()
        {
            Dictionary<string, Operation> switches = new Dictionary<string, Operation>();

            int switchNo = 0;

            // iterate over members of UserParameters

            foreach (var thisVariable in this.GetType().GetFields())
            {
                string variableAsName = thisVariable.Name;
                string variableAsHelp = switchNo >= helpStrings.Count() ? "(sorry - help string not defined)" : helpStrings[switchNo];

                bool isHelpVariable = variableAsName == "help";
                string variableAsSwitch = isHelpVariable ? helpString : variableAsName;
                bool isSwitchInCommandLine = GetAppConfigValue(variableAsSwitch) == null;

                object variableAsValue = thisVariable.GetValue(this);

                // A help field that is false is left out entirely and does not advance switchNo,
                // so later fields keep their help strings.
                if (isHelpVariable && !(bool)variableAsValue) // because defaults to false i.e. not help
                    continue;

                Operation thisOperation = new Operation(isSwitchInCommandLine, variableAsName, variableAsHelp, variableAsValue);

                switches.Add(variableAsSwitch, thisOperation);

                switchNo++;
            }

            return switches;
        }
        /// <summary>
        /// Picks a parser by the CLR type name; any type other than Boolean, String, Int32 or
        /// Double throws AnagramException.
        /// </summary>
        private bool ValidParameter(Type type, string stringVariable, string errorMessage, out string errorString, out object putative)
        {
            switch (type.Name)
            {
                case "Boolean":
                    return GoodBoolean(stringVariable, errorMessage, out errorString, out putative);

                case "String":
                    return GoodString(stringVariable, errorMessage, out errorString, out putative);

                case "Int32":
                    return GoodInt(stringVariable, errorMessage, out errorString, out putative);

                case "Double":
                    return GoodDouble(stringVariable, errorMessage, out errorString, out putative);

                default:
                    throw new AnagramException("*** ERROR invalid type for " + stringVariable + " ***");
            }
        }

        /// <summary>
        /// Accepts "true" or "false" in any case, so "TRUE" and "False" pass while "1", "yes" or
        /// null fail.
        /// </summary>
        private bool GoodBoolean(string parameter, string messageString, out string errorString, out object putative)
        {
            errorString = string.Empty;

            bool isTrue = String.Equals(parameter, "true", StringComparison.OrdinalIgnoreCase);
            bool isFalse = String.Equals(parameter, "false", StringComparison.OrdinalIgnoreCase);

            if (!isTrue && !isFalse)
            {
                errorString = " should be TRUE or FALSE";
                putative = true;
                return false;
            }

            putative = isTrue;

            return true;
        }

        /// <summary>
        /// Null and empty input fail; a string of spaces is accepted unchanged.
        /// </summary>
        private bool GoodString(string parameter, string messageString, out string errorString, out object putative)
        {
            errorString = string.Empty;

            if (parameter == null)
            {
                errorString = " is NULL";
                putative = string.Empty;
                return false;
            }

            if (parameter.Length == 0)
            {
                errorString = " is zero length";
                putative = string.Empty;
                return false;
            }

            putative = parameter;

            return true;
        }

        /// <summary>
        /// Uses int.TryParse under the current culture, which Main sets to invariant; non-numbers
        /// and values beyond Int32, such as "3000000000", fail.
        /// </summary>
        private bool GoodInt(string parameter, string messageString, out string errorString, out object putative)
        {
            errorString = string.Empty;

            int tempParameter;

            if (!int.TryParse(parameter, out tempParameter))
            {
                errorString = " is not an integer";
                putative = 0;
                return false;
            }

            putative = tempParameter;

            return true;
        }

        /// <summary>
        /// Parses with the current culture, so "0.5" is read with a '.' decimal point once Main has
        /// set the invariant culture.
        /// </summary>
        private bool GoodDouble(string parameter, string messageString, out string errorString, out object putative)
        {
            errorString = string.Empty;

            double tempParameter;

            if (!double.TryParse(parameter, out tempParameter))
            {
                errorString = " is not a double";
                putative = 0;
                return false;
            }

            putative = tempParameter;

            return true;
        }

        /// <summary>
        /// One switch: where its value comes from, the field name, its help text and the value held
        /// for it.
        /// </summary>
        protected class Operation
        {
            public bool fromCommandLine;
            public string description;
            public string help;
            public object variable;

            public Operation(bool fromCommandLine, string description, string help, object variable)
            {
                this.fromCommandLine = fromCommandLine;
                this.description = description;
                this.help = help;
                this.variable = variable;
            }
        }
    }
}
