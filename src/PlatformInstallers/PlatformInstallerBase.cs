/*
 * Installs OpenTAP and the packages chosen by a manifest onto a platform, and leaves default
 * paths, .NET checks, registration and the tap executable name to subclasses. Install extracts
 * OpenTAP unless the existing copy is kept, then picks manifest entries by option expression. It
 * installs their packages as an unprivileged image and then a privileged one, copies bundled
 * files, and runs each chosen entry's actions. PrepareUninstall and PrepareUpdate run manifest
 * actions in an existing installation's folder. Data embedded in the running executable feeds both
 * option matching and action argument substitution.
 */
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using System.Xml.Serialization;
using FileMode = System.IO.FileMode;

namespace Keysight.SmartInstaller.PlatformInstallers
{
    public abstract class PlatformInstallerBase : IPlatformInstaller
    {
        public abstract string GetDefaultInstallationPath(InstallationContext context);

        public abstract bool IsDotNetInstalled(InstallationContext context);

        public abstract void InstallDotNet(InstallationContext context);

        public abstract void RegisterInstallation(InstallationContext context);
        public abstract void UnregisterInstallation(InstallationContext context);
        public abstract ExistingInstallation? GetExistingInstallation(InstallationContext context);
        /// <summary>
        /// File name of the tap executable inside the destination; InstallImage throws if it is not
        /// there.
        /// </summary>
        protected abstract string TapExecutableFileName { get; }

        /// <summary>
        /// Shared client with a five-minute timeout, used only to download the OpenTAP package.
        /// </summary>
        private readonly HttpClient _client = new HttpClient()
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Each logger defaults to a no-op, so callers can invoke them without null checks.
        /// </summary>
        public Action<string> LogInfo { get; set; } = _ => { };
        public Action<string> LogHeader { get; set; } = _ => { };
        public Action<string> LogError { get; set; } = _ => { };
        public Action<string> LogWarning { get; set; } = _ => { };
        public Action<string> LogDebug { get; set; } = _ => { };



        /// <summary>
        /// Returns without doing anything when there is no existing installation, its location is
        /// null, that folder is gone, or the manifest has no uninstall actions.
        /// </summary>
        public void PrepareUninstall(InstallationContext context)
        {
            if (context.InstallConfiguration.ExistingInstallation?.Location is not string tapLocation)
                return;
            if(!Directory.Exists(tapLocation))
                return;
            var actions = context.Installer.PrepareUninstall?.Actions;
            if (actions == null)
                return;
            RunActions(tapLocation, context, actions);
        }

        /// <summary>
        /// The base version only unregisters an installation whose recorded folder no longer exists
        /// on disk.
        /// </summary>
        public virtual void Uninstall(InstallationContext context)
        {
            if(context.InstallConfiguration.ExistingInstallation != null && !Directory.Exists(context.InstallConfiguration.ExistingInstallation.Location))
                UnregisterInstallation(context);
        }
        /// <summary>
        /// Unlike PrepareUninstall, this does not check that the existing folder still exists
        /// before running actions there.
        /// </summary>
        public void PrepareUpdate(InstallationContext context)
        {
            if (context.InstallConfiguration.ExistingInstallation?.Location is not string tapLocation)
                return;
            var actions = context.Installer.PrepareUpdate?.Actions;
            if (actions == null)
                return;
            RunActions(tapLocation, context, actions);
        }

        public virtual void Install(InstallationContext context)
        {
            // When the existing installation is kept, InstallImage depends on the tap executable
            // already being present at the destination.
            if (!context.InstallConfiguration.KeepExisting)
                InstallOpenTap(context);

            List<Install> installs = [];
            List<string> options = [];
            // Builds the set that option expressions are tested against: default option names plus
            // one "$(key)" token per embedded data key, so an embedded key "license" adds
            // "$(license)".
            options.AddRange(context.InstallConfiguration.Options.Where(o => o.IsDefault).Select(o => o.Name));
            foreach (var key in EmbeddingExtractor.GetEmbeddedData(Environment.ProcessPath).Keys)
            {
                options.Add($"$({key})");
            }

            foreach (var install in context.Installer.Install)
            {
                // Entries with no option expression are always installed.
                if (install.Option == null)
                {
                    installs.Add(install);
                    continue;
                }

                if (OptionParser.ParseString(install.Option).Matches(new HashSet<string>(options)))
                    installs.Add(install);
            }

            // Trailing backslashes are removed, e.g. "C:\Tap\" becomes "C:\Tap", so the quoted
            // --target argument does not end in \" and get read as an escaped quote.
            var destination = context.InstallConfiguration.Destination.TrimEnd('\\');
            LogHeader("Installing Packages");
            var unprivilegedImage = GetEmptyImage(context);
            // A package is kept when its architecture is null, "anycpu", or matches the
            // installation option name case-insensitively, e.g. option X64 accepts "x64".
            unprivilegedImage.Packages.AddRange(installs.SelectMany(i => i.PackageSpecifiers)
                .Where(p => 
                    !p.PrivilegesRequired 
                    && (p.Architecture == null || p.Architecture.Equals("anycpu", StringComparison.InvariantCultureIgnoreCase) || string.Equals(p.Architecture, context.InstallConfiguration.InstallationOption.ToString(), StringComparison.OrdinalIgnoreCase))
                ));
            // The unprivileged image is installed first and the privileged one second; both image
            // files are written even when empty.
            InstallImage("non-privileged.TapImage", unprivilegedImage, destination, false);
            
            var privilegedImage = GetEmptyImage(context);
            privilegedImage.Packages.AddRange(installs.SelectMany(i => i.PackageSpecifiers)
                .Where(p => 
                    p.PrivilegesRequired 
                    && (p.Architecture == null || p.Architecture.Equals("anycpu", StringComparison.InvariantCultureIgnoreCase) || string.Equals(p.Architecture, context.InstallConfiguration.InstallationOption.ToString(), StringComparison.OrdinalIgnoreCase))
                ));
            InstallImage("privileged.TapImage", privilegedImage, destination, true);
            

            if (installs.Count > 0)
            {
                LogHeader("Copying Files");

                // Each file comes from the Files folder under the current directory and goes to
                // the same relative path under the destination, overwriting any existing copy.
                foreach (var file in installs.SelectMany(i => i.Files).ToList())
                {
                    var dest = Path.Combine(context.InstallConfiguration.Destination, file.Path);
                    var source = Path.Combine(Directory.GetCurrentDirectory(), "Files", file.Path);

                    var directory = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    File.Copy(source, dest, true);
                }
            }

            // Actions run only after all packages and files are in place, in manifest order, with
            // the untrimmed destination as working directory.
            foreach (var install in installs)
            {
                RunActions(context.InstallConfiguration.Destination, context, install.Actions);
            }
        }

        private void InstallImage(string imageName, Image image, string target, bool runPrivileged)
        {
            // Checked before anything is written, so a missing executable fails the install
            // without creating an image file.
            var tap = Path.Combine(target, TapExecutableFileName);
            if (!File.Exists(tap))
            {
                throw new Exception("The installation may be broken. Please perform a clean install.");
            }

            // The image XML goes into the current directory; FileMode.Create truncates any file
            // left by an earlier run.
            using (var fs = File.Open(imageName, FileMode.Create))
            {
                var xmlSerializer = new XmlSerializer(typeof(Image));
                xmlSerializer.Serialize(fs, image);
            }

            if (image.Packages.Count > 0)
            {
                var imagePath = Path.Combine(Directory.GetCurrentDirectory(), imageName);

                // StartProcess joins these with spaces, so the image path and target are quoted to
                // survive spaces in paths.
                List<string> arguments =
                    [
                        "image",
                        "install",
                        $"\"{imagePath}\"",
                        $"--target \"{target}\"",
                        "--merge",
                        "--non-interactive"
                    ];
                // A non-zero exit code throws, which stops Install before files are copied and
                // actions are run.
                var exitCode = StartProcess(tap, arguments, runPrivileged, target);
                if (exitCode != 0)
                    throw new Exception($"Installing packages failed with exit code: {exitCode}.");
            }
        }

        /// <summary>Run a process with arugments and return the exit code.</summary>
        protected virtual int StartProcess(string executable, List<string> arguments, bool runPrivileged, string? targetDir = null)
        {
            // The base version ignores runPrivileged; subclasses override this to start the
            // process differently when privileges are needed.
            return ProcessHelpers.Exec(executable, string.Join(" ", arguments), LogInfo, LogError, targetDir, true);
        }

        private void InstallOpenTap(InstallationContext context)
        {
            LogHeader("Installing OpenTAP");
            // The package is cached at ./opentap/<OPTION in upper case>/opentap.TapPackage and
            // downloaded only when that file is missing.
            var openTapPath = Path.Join(Directory.GetCurrentDirectory(), "opentap",
                context.InstallConfiguration.InstallationOption.ToString().ToUpperInvariant(), "opentap.TapPackage");
            if (!File.Exists(openTapPath))
            {
                var folder = Path.GetDirectoryName(openTapPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Takes the first manifest OpenTAP entry whose architecture matches the
                // installation option, compared case-insensitively.
                var spec = context.Installer.OpenTap.FirstOrDefault(o =>
                    string.Equals(o.Architecture, context.InstallConfiguration.InstallationOption.ToString(), StringComparison.OrdinalIgnoreCase));
                
                LogHeader("Downloading OpenTAP");
                var url = $"https://packages.opentap.io/4.0/Objects/Packages/OpenTAP" +
                    $"?OS={Uri.EscapeDataString(spec.OS)}&Architecture={Uri.EscapeDataString(spec.Architecture)}&Version={Uri.EscapeDataString(spec.Version)}";
                

                // Blocks on the async download, so this method stays synchronous.
                using var stream = _client.GetStreamAsync(url).Result;
                using var fs = File.Open(openTapPath, FileMode.OpenOrCreate);
                stream.CopyTo(fs);
            }

            LogHeader("Unzipping OpenTAP");
            // Extraction overwrites files already in the destination; the subclass hook runs only
            // after it finishes.
            System.IO.Compression.ZipFile.ExtractToDirectory(openTapPath, context.InstallConfiguration.Destination, true);
            OnOpenTapInstalled(context);
        }

        /// <summary>
        /// Hook for subclasses to act on the extracted OpenTAP; does nothing by default.
        /// </summary>
        protected virtual void OnOpenTapInstalled(InstallationContext context)
        {

        }

        private void RunActions(string tapLocation, InstallationContext context, List<ActionElement> actions)
        {
            foreach (var action in actions)
            {
                // Actions without ExecuteOnUpdate are skipped only during a non-clean update;
                // fresh installs and clean updates run them.
                if (!action.ExecuteOnUpdate)
                {
                    if (context.InstallConfiguration is { IsUpdate: true, Clean: false })
                        continue;
                }
                
                // The executable only gets environment variables expanded, while arguments also
                // get embedded data substituted.
                var executable = Environment.ExpandEnvironmentVariables(action.Executable);
                var arguments = action.Arguments;
                foreach (var (key, value) in EmbeddingExtractor.GetEmbeddedData(Environment.ProcessPath))
                {
                    // Replaces each "$(key)" token with its embedded value, e.g. "--id $(serial)"
                    // with serial "ABC" becomes "--id ABC"; expansion comes after, so %VAR% inside
                    // embedded values is expanded too.
                    arguments = arguments.Replace($"$({key})", value);
                }
                arguments = Environment.ExpandEnvironmentVariables(arguments);
                // A relative executable is resolved against the installation folder only when the
                // file exists there; otherwise it is left for the process start to resolve.
                if (!Path.IsPathRooted(executable) && File.Exists(Path.Combine(tapLocation, executable)))
                {
                    executable = Path.Combine(tapLocation, executable);
                }

                // The default message shows the executable as written in the manifest, before
                // expansion.
                LogHeader(string.IsNullOrEmpty(action.OverrideLogMessage) ? $"Executing action: {action.Executable} {arguments}" : action.OverrideLogMessage);

                try
                {
                    // HideOutput passes a null info logger so the action's output is not logged.
                    var exitCode = ProcessHelpers.Exec(executable, arguments, action.HideOutput ? null : LogInfo, LogError, tapLocation, true);
                    if (exitCode != 0) throw new Exception("Failed to execute action");
                }
                catch (Exception)
                {
                    // With AllowFailure, both a non-zero exit code and an exception from starting
                    // the process are logged and skipped; otherwise the error ends the whole run.
                    if (!action.AllowFailure)
                        throw;
                    LogInfo("Failed to execute action, ignoring..");
                }
            }
        }

        /// <summary>
        /// Repositories are added in this order: current directory, destination, manifest extras,
        /// then the public OpenTAP package server.
        /// </summary>
        protected static Image GetEmptyImage(InstallationContext context)
        {
            var image = new Image
            {
                Repositories = new List<string>(),
                Packages = new List<PackageSpecifier>()
            };
            image.Repositories.Add(Directory.GetCurrentDirectory());
            image.Repositories.Add(context.InstallConfiguration.Destination);

            foreach (var repository in context.Installer.AdditionalRepositories)
                image.Repositories.Add(repository); 

            image.Repositories.Add("https://packages.opentap.io");

            return image;
        }
    }
}
