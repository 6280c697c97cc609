// Stands in for FluentCommandLineParser (namespace Fclp), which no registry here serves: only the
// members that the login tool calls. Options are written -o or --logout, a value may follow them,
// and a bool option given alone is true.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Fclp
{
    public interface ICommandLineOption
    {
        char ShortName { get; }
        string LongName { get; }
        string Description { get; }

        /// <summary>
        /// Calls the callback with the given value, or with true when the option stands alone.
        /// </summary>
        void Bind(string value);

        /// <summary>
        /// Calls the callback with the default, for an option that was set up but not given.
        /// </summary>
        void BindDefault();
    }

    public class CommandLineOption<T> : ICommandLineOption
    {
        private Action<T> _callback;
        private T _default;

        public CommandLineOption(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        public string Description { get; private set; }

        public CommandLineOption<T> Callback(Action<T> callback)
        {
            _callback = callback;
            return this;
        }

        public CommandLineOption<T> SetDefault(T value)
        {
            _default = value;
            return this;
        }

        public CommandLineOption<T> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public void Bind(string value)
        {
            _callback?.Invoke((T)Convert.ChangeType(value ?? "true", typeof(T), CultureInfo.InvariantCulture));
        }

        public void BindDefault()
        {
            _callback?.Invoke(_default);
        }
    }

    public class HelpCommandLineOption
    {
        private Action<string> _callback;

        public HelpCommandLineOption Callback(Action<string> callback)
        {
            _callback = callback;
            return this;
        }

        /// <summary>
        /// Lays out each option's short and long name with its description, one a line, and hands
        /// the text to the callback.
        /// </summary>
        public void ShowHelp(IEnumerable<ICommandLineOption> options)
        {
            var text = new StringBuilder();
            foreach (var option in options)
            {
                text.AppendLine($"\t-{option.ShortName}, --{option.LongName}\t{option.Description}");
            }

            _callback?.Invoke(text.ToString());
        }
    }

    public class CommandLineParserResult
    {
        /// <summary>
        /// The name and value of each option given that was not set up.
        /// </summary>
        public List<KeyValuePair<string, string>> AdditionalOptionsFound { get; } = new List<KeyValuePair<string, string>>();

        public List<string> Errors { get; } = new List<string>();

        public bool HasErrors => Errors.Count > 0;

        public string ErrorText => string.Join(Environment.NewLine, Errors);
    }

    public class FluentCommandLineParser
    {
        private readonly List<ICommandLineOption> _options = new List<ICommandLineOption>();

        public IEnumerable<ICommandLineOption> Options => _options;

        public HelpCommandLineOption HelpOption { get; } = new HelpCommandLineOption();

        public CommandLineOption<T> Setup<T>(char shortName, string longName)
        {
            var option = new CommandLineOption<T>(shortName, longName);
            _options.Add(option);
            return option;
        }

        /// <summary>
        /// The help is shown only through HelpOption.ShowHelp; the names given here trigger nothing.
        /// </summary>
        public HelpCommandLineOption SetupHelp(params string[] names)
        {
            return HelpOption;
        }

        public CommandLineParserResult Parse(string[] args)
        {
            // Each argument that starts with "-" names an option; a following argument that does
            // not is its value.
            var given = new List<KeyValuePair<string, string>>();
            foreach (var arg in args)
            {
                if (arg.StartsWith("-"))
                    given.Add(new KeyValuePair<string, string>(arg.TrimStart('-'), null));
                else if (given.Count > 0 && given[given.Count - 1].Value == null)
                    given[given.Count - 1] = new KeyValuePair<string, string>(given[given.Count - 1].Key, arg);
            }

            var result = new CommandLineParserResult();
            var bound = new List<ICommandLineOption>();
            foreach (var item in given)
            {
                var option = _options.FirstOrDefault(o => item.Key == o.ShortName.ToString() || item.Key == o.LongName);
                if (option == null)
                {
                    result.AdditionalOptionsFound.Add(item);
                }
                else
                {
                    try
                    {
                        option.Bind(item.Value);
                        bound.Add(option);
                    }
                    catch (FormatException)
                    {
                        result.Errors.Add($"Option '{item.Key}': '{item.Value}' is not a valid value.");
                    }
                }
            }

            foreach (var option in _options.Except(bound))
            {
                option.BindDefault();
            }

            return result;
        }
    }
}
