/*
 * Builds the install state that the platform installers read. Load parses the installer
 * description from an XML file under the working directory. It then fills an InstallConfiguration
 * with defaults taken from any existing installation, and finally lets command-line arguments
 * overwrite those defaults. The platform installer is passed in so the context can ask it for an
 * existing installation and for the default install root. Two static helpers resolve
 * {SpecialFolder} tokens in paths and query a package server for a version matching a specifier.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Logging;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;

namespace Keysight.SmartInstaller.Models;

public class InstallationContext
{
    readonly ILogSink _log;
    public InstallConfiguration InstallConfiguration { get; }   // contains necessary user data for installation
    public ArgumentCollection Arguments { get; }

    /// <summary>
    /// True when an existing installation was found whose recorded bitness differs from the default
    /// bitness taken from the first Installer.OpenTap entry.
    /// </summary>
    public bool BitnessDifference {get; set; }

    /// <summary>
    /// Starts as a default Installer so the constructor can read DefaultInstallDir; LoadFiles
    /// replaces it with the instance parsed from the configuration XML.
    /// </summary>
    public Installer Installer { get; private set; } = new();

    /// <summary>
    /// The destination set here comes from the default Installer, before any file is loaded, and
    /// SetDefaultConfiguration replaces it during Load.
    /// </summary>
    public InstallationContext(ArgumentCollection arguments, ILogSink log)
    {
        // We will not have an install configuration until the user has selected the install option in the UI.
        // But! We can have a list of installers depending on architecture.
        InstallConfiguration = new InstallConfiguration
        {
            Destination = Installer.DefaultInstallDir
        };
        Arguments = arguments;
        _log = log;
    }

    /// <summary>
    /// Any failure is logged twice and then rethrown, so the caller still sees it: the error level
    /// gets only the message and the debug level gets the full exception text.
    /// </summary>
    public void Load(IPlatformInstaller installer)
    {
        try
        {
            // Order matters: SetDefaultConfiguration reads the Installer that LoadFiles sets, and
            // argument parsing comes last so command-line values win over the defaults.
            LoadFiles();
            SetDefaultConfiguration(installer);
            ParseCommandLineArguments(installer);
        }
        catch (Exception ex)
        {
            _log.Log(LogEventLevel.Error, "Main", this, ex.Message);
            _log.Log(LogEventLevel.Debug, "Main", this, ex.ToString());
            throw;
        }
    }

    void LoadFiles()
    {
        // The path is resolved against the current working directory, not the executable's folder,
        // so the file is found only when that directory contains Files.
        var installerConfigFile = Path.Combine(Directory.GetCurrentDirectory(), "Files", "SmartInstaller.Config.xml");

        if (!File.Exists(installerConfigFile))
            throw new FileNotFoundException("Cannot find configuration file in embedded resources.");

        // The Installer parsed here replaces the default instance that was used in the
        // constructor.
        Installer = Installer.FromXML(File.OpenRead(installerConfigFile));
    }

    void SetDefaultConfiguration(IPlatformInstaller installer)
    {
        // Null when nothing is registered; a non-null result turns the run into a clean install or
        // an update below.
        ExistingInstallation? existingInstall = installer.GetExistingInstallation(this);
        // Tokens such as {ProgramFiles} are expanded first. A path that is still relative is then
        // placed under the platform default root, so on Windows 'App' becomes the Program Files
        // folder joined with 'App'.
        string destination = ParseSpecialFolders(Installer.DefaultInstallDir);
        
        if (!Path.IsPathRooted(destination))
            destination = Path.Combine(installer.GetDefaultInstallationPath(this), destination);
        
        InstallConfiguration.ExistingInstallation = existingInstall;
        // This is only a placeholder; ParseCommandLineArguments always overwrites it with the
        // installer-path argument or the entry assembly's location.
        InstallConfiguration.InstallerPath        = Directory.GetCurrentDirectory();
        InstallConfiguration.Destination          = destination;

        // for some reason if Option = x64 and the computer is x86 bits it will not let you install anything but switching to x86 seems to run the installation in x64
        InstallConfiguration.InstallationOption = Enum.Parse<InstallationOption>(Installer.OpenTap[0].Architecture, true);
        // Computed before any bitness argument is parsed, so it compares against the default
        // bitness only.
        BitnessDifference = InstallConfiguration.ExistingInstallation != null && InstallConfiguration.ExistingInstallation.Bitness != InstallConfiguration.InstallationOption;
        // Auto cleaning or updating depending on existing installation and version comparison
        if (existingInstall != null)
        {
            // Uninstall existing installation if bitness is different than new installation
            if (existingInstall.Bitness != InstallConfiguration.InstallationOption)
                InstallConfiguration.Clean = true;
            // Otherwise use the existing installation details
            else
            {
                // On an update the registered location replaces the computed destination, though a
                // dest argument can still override it later.
                InstallConfiguration.IsUpdate = true;
                InstallConfiguration.Destination = existingInstall.Location;
            }
        }

        // by default, options already marked as default should be selected
        Installer.Options.ForEach(option => option.Reevaluate());

        // Options still flagged IsDefault after Reevaluate are preselected; ToList takes a
        // snapshot of them before they are added.
        foreach (Option option in Installer.Options.Where(option => option.IsDefault).ToList())
            InstallConfiguration.Options.Add(option);
    }

    /// <summary>
    /// Each argument that is present overwrites the matching default, and each argument that is
    /// absent leaves the value from SetDefaultConfiguration in place.
    /// </summary>
    void ParseCommandLineArguments(IPlatformInstaller installer)
    {
        // Parsing the command line arguments

        // Installer Path
        InstallConfiguration.InstallerPath = 
            Arguments.Contains("installer-path") ? Arguments.GetOrDefault("installer-path")!.Value.Trim('"') : Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
        
        if (Arguments.Contains("uninstall"))
            InstallConfiguration.IsUninstall = true;
        
        // An explicit destination replaces both the computed default and an existing
        // installation's location, even in update mode.
        if (Arguments.Contains("dest"))
        {
            Argument dest = Arguments.GetOrDefault("dest")!;
            InstallConfiguration.Destination = dest.Value;
        }
        
        // This loop handles only values of the form name=bool. For example, 'Docs=false' finds the
        // option named Docs, sets its IsDefault to false and adds it to the list if it is missing.
        // Values without '=' or with a non-boolean right side are left for the second option loop
        // below.
        if (Arguments.Contains("option"))
        {
            Argument givenOptions = Arguments.GetOrDefault("option")!;
            var configuredOptions = InstallConfiguration.Options;
            
            foreach (var option in givenOptions.Values)
            {
                if(option.Contains('=') && Boolean.TryParse(option.Split('=')[1],out bool value))
                {
                    var name = option.Split('=')[0];
                    // Names are compared exactly and case-sensitively, and an unknown name is
                    // skipped silently.
                    var selectedOption = Installer.Options.FirstOrDefault(o => o.Name == name);
                    if (selectedOption != null)
                    {
                        selectedOption.IsDefault = value;
                        if (!configuredOptions.Contains(selectedOption))
                            configuredOptions.Add(selectedOption);
                    }
                    continue;
                }
            }
        }
        if (Arguments.Contains("bitness"))
        {
            Argument bitness = Arguments.GetOrDefault("bitness")!;

            try
            {
                // Parsing ignores case, so 'x86' and 'X86' match the same value. Any failure,
                // including a null value, is rethrown as an ArgumentException that quotes the
                // given text.
                InstallConfiguration.InstallationOption = Enum.Parse<InstallationOption>(bitness.Value, true);
            }
            catch
            {
                throw new ArgumentException($"'bitness' argument could not be parsed: {bitness.Value}");
            }
        }
        
        if (Arguments.Contains("quiet"))
        {
            InstallConfiguration.Quiet = true;

            // use given dest or default dest as is if -quiet is set
            if (!Arguments.Contains("dest") && InstallConfiguration.Destination == null)
                InstallConfiguration.Destination = Path.Combine(installer.GetDefaultInstallationPath(this), Installer.DefaultInstallDir);
        }

        if (Arguments.Contains("verbose"))
            InstallConfiguration.Verbose = true;
        
        // Clean may already be true because of a bitness mismatch; this flag can only turn it on,
        // never off.
        if (Arguments.Contains("clean"))
            InstallConfiguration.Clean = true;

        // In this second pass, a value whose full text equals an option name selects that option
        // and adds it once; name=bool values match only an option whose name is that whole text.
        if (Arguments.Contains("option"))
        {
            foreach (string option in Arguments["option"].Values)
            {
                Option? selectedOption = Installer.Options.FirstOrDefault(o => o.Name == option);
                if (selectedOption != null)
                {
                    selectedOption.IsDefault = true;
                    if (!InstallConfiguration.Options.Contains(selectedOption))
                        InstallConfiguration.Options.Add(selectedOption);
                }
            }
        }
    }

    /// <summary>
    /// Parses {folders} present in the provided string into the actual directory paths
    /// </summary>
    static string ParseSpecialFolders(string str)
    {
        // Each {word} token is tried as an Environment.SpecialFolder name, so '{ProgramFiles}\App'
        // becomes the Program Files path followed by '\App'. Tokens that are not enum names stay
        // as written, and the enum match is case-sensitive.
        const string matchPattern = @"{(\w+)}";

        MatchCollection matches = new Regex(matchPattern).Matches(str);

        // With no tokens, the input is returned unchanged.
        if (matches.Count <= 0)
            return str;

        foreach (Match match in matches)
        {
            Group foldersGroup      = match.Groups[0];     // ex: {AppData}
            Group specialFolderName = match.Groups[1];   // ex: AppData

            if (!foldersGroup.Success || !specialFolderName.Success || !Enum.TryParse(specialFolderName.Value, out Environment.SpecialFolder specialFolder))
                continue;

            // Replace swaps every occurrence of the token, so when the same token appears twice
            // its later match finds nothing left to replace.
            str = str.Replace(foldersGroup.Value, Environment.GetFolderPath(specialFolder));
        }

        return str;
    }

    /// <summary>
    /// Posts a GraphQL-style query for the distinct package version that matches the specifier and
    /// pulls the version out of the raw JSON text. Returns null when the request fails or throws,
    /// after writing the error to the console. Returns an empty string when the response holds no
    /// version field.
    /// </summary>
    static string GetOpenTapVersion(string versionSpecifier)
    {
        string latestVersion = null;
        
        try
        {
             using var content = new StringContent(JsonSerializer.Serialize(new {
            query = $@"
        query {{
          packages(distinctName: true, name: ""OpenTAP"", version: ""{versionSpecifier}"") {{
            version
          }}
        }}"
            }
            ), Encoding.UTF8, "application/json");
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Result blocks the calling thread until the POST completes; a non-success status is
            // turned into an exception that the catch below reports.
            var response = client.PostAsync("https://packages.opentap.io/4.0/query", content).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to get the latest version from packages.opentap.io. Status: {response.StatusCode}, Content: {response.Content.ReadAsStringAsync().Result}");
            }
            // The lazy group stops at the first closing quote, so only the first version is taken;
            // for example {"version":"1.2.3"} gives 1.2.3. There must be no space after the colon
            // for the pattern to match.
            latestVersion = Regex.Match(response.Content.ReadAsStringAsync().Result, "\"version\":\"(.*?)\"").Groups[1].Value;
            
            return latestVersion;
        }
        catch (Exception e)
        {
            Console.WriteLine($"Failed to get version of OpenTAP from specifier: {versionSpecifier}");
            Console.WriteLine(e);
        }
       
        return latestVersion;
    }
}
