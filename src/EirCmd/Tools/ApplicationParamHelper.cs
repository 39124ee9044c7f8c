/*
 * Turns the raw command-line array into a command and two file paths. Parsing runs inside the
 * constructor, so an invalid command line surfaces as an ApplicationParamException thrown from
 * construction. A single argument must be stop or status, matched case-insensitively. Two or more
 * arguments must begin with start, followed by key=value pairs where resultfilepath is required
 * and configfilepath is optional. Every error message is fetched in en-US.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EirLibrary.Localization;
using EirLibrary.Tools;

namespace EirCmd.Tools
{
    class ApplicationParamHelper
    {
        public enum ECommandType
        {
            StartCommand,
            StopCommand,
            StatusCommand
        };

        private const string ConfigFileParamName = "configfilepath";
        private const string ResultFileParamName = "resultfilepath";

        private const string CommandParamName = "command";
        private const string StartCommandName = "start";
        private const string StopCommandName = "stop";
        private const string StatusCommandName = "status";

        /// <summary>
        /// This is used with a split count of 2, so only the first '=' separates key from value.
        /// </summary>
        private static readonly char[] ParamStringSeparator = new char[] { '=' };

        private static readonly CultureInfo _engCulture = CultureInfo.GetCultureInfo("en-US");

        public ApplicationParamHelper(string[] param)
        {
            ParseParameters(param);
        }

        public ECommandType CommandType { get; private set; }

        public string ConfigFileParam { get; private set; }

        public string ResultFileParam { get; private set; }

        /// <summary>
        /// Parse for available command line parameters
        /// </summary>
        private void ParseParameters(string[] param)
        {
            // No parameter = simple launch
            if (param.Count() == 0)
            {
                // An empty array, as from launching with no arguments, is an error rather than a
                // default command.
                throw new ApplicationParamException(Message.Get("userMsgCommandMissing", _engCulture));
            }

            var command = param.FirstOrDefault();
            // With exactly one argument, "stop", "Status" and "STATUS" all match; "start" alone is
            // rejected because it needs a result path.
            if (param.Count() == 1)
            {
                if (string.Compare(command, StopCommandName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    CommandType = ECommandType.StopCommand;
                    return;
                }

                if (string.Compare(command, StatusCommandName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    CommandType = ECommandType.StatusCommand;
                    return;
                }

                if (string.Compare(command, StartCommandName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    throw new ApplicationParamException(Message.Get("userMsgResultPathMissing", _engCulture));
                }

                throw new ApplicationParamException(string.Format(Message.Get("userMsgUnknownCommand", _engCulture), command));
            }
            else
            {
                // With two or more arguments the first must be start, so "stop resultFilePath=x"
                // is reported as an unknown command.
                if (string.Compare(command, StartCommandName, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    throw new ApplicationParamException(string.Format(Message.Get("userMsgUnknownCommand", _engCulture), command));
                }

                try
                {
                    // Each argument is split at its first '=', so a value may hold '='. An argument
                    // without '=' is dropped, including "start" itself. Keys are lowercased,
                    // so "ResultFilePath=a" and "resultfilepath=b" collide, and ToDictionary
                    // throws ArgumentException. Example: "resultFilePath=D:\out.zip" maps to
                    // resultfilepath -> D:\out.zip.
                    var parameters = param.Select(x => x.Split(ParamStringSeparator, 2)).Where(x => x.Count() == 2).ToDictionary(x => x[0].ToLowerInvariant(), x => x[1]);

                    CommandType = ECommandType.StartCommand;

                    if (!parameters.ContainsKey(ResultFileParamName))
                    {
                        throw new ApplicationParamException(Message.Get("userMsgResultPathMissing", _engCulture));
                    }

                    // ConfigFileParam stays null when configfilepath is absent, and the trace
                    // controller then loads properties without a path.
                    ResultFileParam = parameters[ResultFileParamName];
                    ConfigFileParam = parameters.GetValueOrDefault(ConfigFileParamName);

                    // An empty value such as "resultfilepath=" passes this check, since
                    // PathContainsInvalidPathChar returns false for empty strings.
                    if (PathContainsInvalidPathChar(ResultFileParam))
                    {
                        throw new ApplicationParamException(Message.Get("userMsgInvalidResultPath", _engCulture));
                    }

                    if (PathContainsInvalidPathChar(ConfigFileParam))
                    {
                        throw new ApplicationParamException(Message.Get("userMsgInvalidConfPath", _engCulture));
                    }
                }
                catch (ArgumentException exc)
                {
                    // Duplicate keys from ToDictionary land here, for example "resultFilePath=a
                    // resultfilepath=b".
                    throw new ApplicationParamException(Message.Get("userMsgDuplicateParam", _engCulture), exc);
                }
                catch (ApplicationParamException exc)
                {
                    // The exception is re-wrapped with the same message so that the Exception
                    // catch below cannot replace it with the generic wrong-parameters text.
                    throw new ApplicationParamException(exc.Message, exc);
                }
                catch (Exception exc)
                {
                    throw new ApplicationParamException(Message.Get("userMsgWrongParameters", _engCulture), exc);
                }
            }
        }

        /// <summary>
        /// Checks the whole string against Path.GetInvalidPathChars, so a NUL character makes it
        /// true; null or empty input counts as valid.
        /// </summary>
        public static bool PathContainsInvalidPathChar(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            return path.IndexOfAny(Path.GetInvalidPathChars()) != -1;
        }
    }
}
