/*
 * Fills the public fields of a derived settings class from config entries and /NAME=value
 * switches, matching names by reflection. ProcessParameters puts config entries ahead of the
 * arguments, converts each value to its field's type, calls MakeLogicalUIDefaults, then prints
 * every field. A help switch calls ListCommands instead and stops. ListDefaultValues builds a
 * fresh instance of the same derived type to show each field's initial value beside its help text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;

namespace Anagram
{
    public abstract class ParameterHandling
    {
        /// <summary>
        /// Help text for each public field, read by position in the order GetFields returns them,
        /// so it needs at least one entry per field.
        /// </summary>
        protected string[] helpStrings;
        ConsoleLog log;

        public ParameterHandling(ConsoleLog log)
        {
            this.log = log;
        }

        public void ListDefaultValues()
        {
            Type type = this.GetType();
            // A new instance holds only the field initializers, so its values are the defaults
            // even after this object has been changed; the derived type needs a constructor that
            // takes a ConsoleLog.
            var o = Activator.CreateInstance(type, log);

            FieldInfo[] fields = type.GetFields();
            int helpStringIndex = 0;
            foreach (var field in fields)
            {
                string line = " " + field.Name + " - " + helpStrings[helpStringIndex];
                var value = field.GetValue(o);
                if (value != null && field.Name != "HELP")
                    if (!(field.FieldType == typeof(string) && String.IsNullOrEmpty((string)value)))
                        line += " (default " + value + ")";

                if (field.FieldType.IsEnum)
                {
                    var possibleValues = Enum.GetValues(field.FieldType);
                    if(possibleValues.Length > 0)
                    {
                        var s = new StringBuilder();
                        foreach(var possible in possibleValues)
                            s.Append((s.Length > 0 ? "," : "") + possible.ToString());
                        line += " (allowable values " + s + ")";
                    }
                }

                log.Write(line);
                helpStringIndex++;
            }
        }

        public bool ProcessParameters(string[] args)
        {
            Type containingType = this.GetType();
            FieldInfo[] fields = containingType.GetFields();

            var fieldDictionary = new Dictionary<string, FieldInfo>();
            // Keyed by exact field name, which the upper-cased switch names are looked up against.
            Array.ForEach<FieldInfo>(fields, field => fieldDictionary.Add(field.Name, field));

            char[] delim = new char[] { '/', '=' };

            // A config file key named like a field is taken as that switch, ahead of the command
            // line so that a switch given there wins.
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            args = fields.Where(field => appSettings[field.Name] != null).Select(field => "/" + field.Name + "=" + appSettings[field.Name]).Concat(args).ToArray();

            log.Write("user parameters are '" + string.Join(" ", args) + "'");

            foreach (string arg in args)
            {
                // Both name and value are upper-cased, so field names must be upper-case to match,
                // and string fields receive upper-case text. For example /timeout=00:05 splits on
                // '/' and '=' into an empty part, TIMEOUT and 00:05.
                string param = arg.ToUpper().Trim();
                string[] splitParam = param.Split(delim);
                // /? or /HELP lists the commands and returns false, telling the caller not to go
                // on.
                if (splitParam.Length > 1 && (splitParam[1] == "?" || splitParam[1] == "HELP"))
                {
                    //should only expect 1 arg "/?" or "HELP"
                    ListCommands();
                    return false;
                }

                if (splitParam.Length == 3 && (!param.StartsWith("/") || !param.Contains("=")))
                    throw new AnagramException("invalid argument '" + param + "'");
                // Two parts, as in /VERBOSE, pass this check, but only Boolean fields handle them;
                // other types fail when reading the missing value, which the catch below reports.
                if (splitParam.Length != 2 && splitParam.Length != 3)
                    throw new AnagramException("invalid argument '" + param + "'");

                if (!fieldDictionary.ContainsKey(splitParam[1]))
                    throw new AnagramException("unknown parameter '" + splitParam[1] + "'");

                FieldInfo field = fieldDictionary[splitParam[1]];

                Type fieldType = field.FieldType;

                try
                {
                    // A nullable field is parsed as its underlying type.
                    if(fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        fieldType = fieldType.GetGenericArguments()[0];

                    switch(fieldType.Name)
                    {
                        case "TimeSpan":
                            field.SetValue(this, TimeSpan.Parse(splitParam[2]));
                            break;

                        case "Double":
                            field.SetValue(this, Double.Parse(splitParam[2]));
                            break;

                        case "Boolean":
                            if (splitParam.Length == 2)
                                field.SetValue(this, true);
                            else
                                field.SetValue(this, Boolean.Parse(splitParam[2]));
                            break;

                        default:
                            if (fieldType.IsEnum)
                            {
                                // Case is ignored, which matters because the value has already
                                // been upper-cased.
                                object enumValue = Enum.Parse(fieldType, splitParam[2], true);
                                field.SetValue(this, enumValue);
                            }
                            else
                            {
                                var val = Convert.ChangeType(splitParam[2], fieldType);
                                field.SetValue(this, val);
                            }
                            break;
                    }
                }
                catch (System.Exception)
                {
                    // Any parse or conversion failure, including a missing value, becomes an
                    // AnagramException naming the value and the argument.
                    throw new AnagramException("invalid value '" + (splitParam.Length > 2 ? splitParam[2] : "") + "' for argument '" + splitParam[1] + "'");
                }
            }

            // Runs after every switch is applied so the derived class can fill in values based on
            // the ones that were set.
            MakeLogicalUIDefaults();

            // Written to the console rather than the log; unset nullable fields show as (not set).
            Console.WriteLine("param values are-");
            foreach (var f in fields)
            {
                if (f.Name != "HELP")
                {
                    var v = f.GetValue(this);
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Nullable<>) && f.GetValue(this) == null)
                        Console.WriteLine("  " + f.Name + "=(not set)");
                    else
                        Console.WriteLine("  " + f.Name + "=" + v);
                }
            }

            return true;
        }


        /// <summary>
        /// Called when help is requested, just before ProcessParameters returns false.
        /// </summary>
        public abstract void ListCommands();
        public abstract void MakeLogicalUIDefaults();
    }
}
