/*
 * Turns a command line into an ArgumentCollection by checking each word against AllOptions, so
 * options must be registered before Parse is called. A word that matches "--long" or "-x" is
 * stored under the option's long name. Any other word is kept in UnnamedArguments. An option that
 * needs an argument but comes last is put in MissingArguments.
 */
namespace Keysight.SmartInstaller;

/// <summary>
/// Parses a command line of options given as '--name' or '-x'. An option that needs an argument takes the next word.
/// </summary>
public class ArgumentsParser
{
    public OptionCollection AllOptions { get; } = new();

    public ArgumentCollection Parse(string[] args)
    {
        var arguments = new ArgumentCollection();
        var unnamed = new List<string>();

        for (int i = 0; i < args.Length; i++)
        {
            var word = args[i];
            // When nothing matches, FirstOrDefault returns a default tuple whose LongName is null,
            // which the next check tests. Forms such as "--dest=x" or "-qv" match no option.
            var option = AllOptions.FirstOrDefault(o =>
                word == "--" + o.LongName || (word.Length == 2 && word[0] == '-' && word[1] == o.ShortName));

            if (option.LongName is null)
            {
                unnamed.Add(word);
                continue;
            }

            // An option that was already stored keeps its Argument, so repeats add values: "-o A
            // --option B" gives Values [A, B].
            if (!arguments.TryGetValue(option.LongName, out Argument? argument))
                argument = new Argument();

            if (option.NeedsArgument)
            {
                if (i + 1 >= args.Length)
                {
                    arguments.MissingArguments.Add(option.LongName);
                    continue;
                }
                // The next word is always taken as the value, so "-d -q" gives dest the value
                // "-q".
                argument.Values.Add(args[++i]);
            }

            arguments[option.LongName] = argument;
        }

        arguments.UnnamedArguments = unnamed.ToArray();
        return arguments;
    }

    public class OptionCollection : List<(string LongName, char ShortName, bool NeedsArgument, string Description)>
    {
        public void Add(string longName, char shortName, bool needsArgument, string description) =>
            Add((longName, shortName, needsArgument, description));
    }
}
