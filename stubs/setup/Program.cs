// Stand-in for the CryoRadio setup program and its uninstaller: it installs and removes nothing.
// It appends its own file name, its arguments and the time to the log file named by
// CRYORADIO_SETUP_LOG (else cryoradio-setup.log in the home folder) and exits, so a run can see
// that the receiver started it, when and how often.
using System;
using System.IO;

var log = Environment.GetEnvironmentVariable("CRYORADIO_SETUP_LOG");
if (string.IsNullOrEmpty(log))
    log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cryoradio-setup.log");
var name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
File.AppendAllText(log, $"{DateTimeOffset.Now:o} {name} {string.Join(" ", args)}{Environment.NewLine}");
