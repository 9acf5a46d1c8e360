/*
 * Reads the helper's command-line switches, copies them into instance fields, then runs the update
 * on a background thread. The worker waits for the process whose id came with /pid and then runs
 * every /path executable in turn with the shared /updatecmdargs string. It then starts
 * /parentexecname, either directly or as a Windows service, and closes the form after a pause.
 * Progress text comes from Messages in the language chosen by /language and goes through
 * LogToWindow, which moves calls from the worker onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Lanlara.Xml;

namespace Lanlara.UpdateHelper
{
    public partial class UpdateDialog : Form
    {
        /// <summary>
        /// Holds one parsed switch: its kind and, for switches ending in a colon, the text after
        /// the prefix.
        /// </summary>
        public class CommandArgument
        {
            /// <summary>
            /// Unknown is the default value, so an argument that matches no prefix keeps it and the
            /// UpdateDialog constructor drops it.
            /// </summary>
            public enum CommandArgumentType
            {
                Unknown,
                //        /pid:XXXXXXXX
                Pid,
                //        /path:<PatchToSetupExec>
                Path,
                //        /updatecmdargs:
                UpdateCmdArgs,
                /// <summary>
                /// Set by /parentexecname:, the program or service name started after the
                /// installers finish.
                /// </summary>
                ParentExecName,
                //        /language:
                Language,
                /// <summary>
                /// Set by /service, so that ParentExecName is started through net start instead of
                /// as an executable.
                /// </summary>
                Service,
                //        /silent
                Silent
            }

            /// <summary>
            /// Prefixes are compared case-insensitively and every check runs. /service and /silent
            /// test only the start of the argument, so "/silentmode" still counts as Silent and
            /// carries no parameter. Example: "/PATH:C:\setup.exe" gives Path with the parameter
            /// "C:\setup.exe".
            /// </summary>
            public CommandArgument(string arg)
            {
                if (arg.StartsWith(@"/pid:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.Pid;
                    CommandParameter = arg.Substring(@"/pid:".Length);
                }

                if (arg.StartsWith(@"/path:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.Path;
                    CommandParameter = arg.Substring(@"/path:".Length);
                }

                if (arg.StartsWith(@"/updatecmdargs:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.UpdateCmdArgs;
                    CommandParameter = arg.Substring(@"/updatecmdargs:".Length);
                }
                
                if (arg.StartsWith(@"/parentexecname:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.ParentExecName;
                    CommandParameter = arg.Substring(@"/parentexecname:".Length);
                }
                
                if (arg.StartsWith(@"/language:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.Language;
                    CommandParameter = arg.Substring(@"/language:".Length);
                }

                if (arg.StartsWith(@"/service", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.Service;
                }

                if (arg.StartsWith(@"/silent", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.Silent;
                }
            }

            public CommandArgumentType CommandType { get; private set; }
            public string CommandParameter { get; private set; }
        }

        /// <summary>
        /// Filled by the constructor in command-line order, and ProcessCommandArguments applies it
        /// in that order, so for a repeated single-value switch such as /pid the last one wins.
        /// </summary>
        private static readonly List<CommandArgument> commandArguments = new List<CommandArgument>();

        /// <summary>
        /// Static, so it can be started only once per process; the form instance is passed as its
        /// argument.
        /// </summary>
        private static readonly Thread updateThread = new Thread(UpdateThread); 

        public UpdateDialog()
        {
            Messages.Language = "English";
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                // Element 0 is the executable's own path, so scanning starts at 1.
                for (int i = 1; i < args.Length; i++)
                {
                    var commandArgument = new CommandArgument(args[i]);
                    if (commandArgument.CommandType != CommandArgument.CommandArgumentType.Unknown)
                    {
                        commandArguments.Add(commandArgument);
                    }
                }
            }
            // The components come first, so that a switch that fails can be logged.
            InitializeComponent();
            // Runs before the caption and the first message are fetched, so that /language already
            // decides their text, and before the silent flag is read.
            ProcessCommandArguments();
            Text = Messages.Get("UpdateDialogCaption");
            if (silent)
                Visible = false;
            LogToWindow(Messages.Get("StartUpdatingProcess"));
            // The log box's handle must exist before the worker starts, so that its LogToWindow
            // calls see InvokeRequired and go to the UI thread.
            _ = logTextBox.Handle;
            updateThread.Start(this);
        }

        /// <summary>
        /// Application.Run shows its main form, so a silent dialog refuses to become visible here.
        /// It still gets its handle, without which the worker's Close would not end the run.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (silent && !IsHandleCreated)
                CreateHandle();
            base.SetVisibleCore(value && !silent);
        }

        /// <summary>
        /// Each /path switch adds one entry, and the installers run in this order.
        /// </summary>
        private readonly List<string> pathToUpdate = new List<string>();

        private void ProcessCommandArguments()
        {
            for (int i = 0; i < commandArguments.Count; i++)
            {
                CommandArgument commandArgument = commandArguments[i];
                try
                {
                    switch (commandArgument.CommandType)
                    {
                        case CommandArgument.CommandArgumentType.Pid:
                            // The pid is parsed as hexadecimal: "/pid:000004D2" gives 1234.
                            pid = new IntPtr(Convert.ToInt32(commandArgument.CommandParameter, 16));
                            break;
                        case CommandArgument.CommandArgumentType.Path:
                            pathToUpdate.Add(commandArgument.CommandParameter);
                            break;
                        case CommandArgument.CommandArgumentType.UpdateCmdArgs:
                            updateCmdArgs = commandArgument.CommandParameter;
                            break;
                        case CommandArgument.CommandArgumentType.ParentExecName:
                            parentExecName = commandArgument.CommandParameter;
                            break;
                        case CommandArgument.CommandArgumentType.Language:
                            // Switches the active Messages language; the name must match a
                            // language attribute in a loaded message source.
                            Messages.Language = commandArgument.CommandParameter;
                            break;
                        case CommandArgument.CommandArgumentType.Service:
                            service = true;
                            break;
                        case CommandArgument.CommandArgumentType.Silent:
                            silent = true;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogToWindow(ex.ToString());
                }
            }
        }

        /// <summary>
        /// From the worker thread, Invoke runs the append on the UI thread and blocks until it is
        /// done; on the UI thread the text is appended directly. With crlf false the line stays
        /// open, so a following "Done" lands on the same line.
        /// </summary>
        private void LogToWindow(string message, bool crlf = true)
        {
            if (logTextBox.InvokeRequired)
                logTextBox.Invoke(new MethodInvoker(
                    () => logTextBox.AppendText(message + (crlf ? "\n" : ""))));
            else
            {
                logTextBox.AppendText(message + (crlf ? "\n" : ""));
            }
        }

        private IntPtr pid;
        private string updateCmdArgs;
        private string parentExecName;
        private bool service;
        private bool silent;

        /// <summary>
        /// Runs the whole sequence off the UI thread; an exception skips the remaining steps and
        /// its text is written to the log.
        /// </summary>
        private static void UpdateThread(object dialog)
        {
            var updateDialog = (UpdateDialog) dialog;
            try
            {
                int pid = updateDialog.pid.ToInt32();
                // A zero pid, meaning no /pid switch was given, skips the wait.
                if (pid != 0)
                {
                    updateDialog.LogToWindow(Messages.Get("WaitingParentClosed"), false);
                    Thread waitThread = null;

                    try
                    {
                        // The wait runs on a helper thread that this loop polls every 100 ms.
                        // GetProcessById throws when no process has that id, for instance because
                        // it already exited, and the empty catch makes that count as finished.
                        waitThread = new Thread(
                            () =>
                            {
                                try
                                {
                                    Process.GetProcessById(pid).WaitForExit();
                                }
                                catch
                                {
                                }
                            });

                        waitThread.Start();

                        while (waitThread.IsAlive)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    finally
                    {
                        // After the polling loop the thread has already ended, so Join returns at
                        // once; it still waits if the loop was left by an exception.
                        if (waitThread != null)
                            waitThread.Join();
                    }
                    updateDialog.LogToWindow(Messages.Get("Done"));
                }
                if (updateDialog.pathToUpdate != null)
                    foreach (string path in updateDialog.pathToUpdate)
                    {
                        // An empty path, from "/path:" with nothing after it, is skipped.
                        if (!string.IsNullOrEmpty(path))
                        {
                            updateDialog.LogToWindow(Messages.Get("ExecutingUpdate"), false);
                            // Each installer runs to completion before the next one starts. The
                            // exit code is only logged, so a failing installer stops neither the
                            // rest nor the restart.
                            using (var installer = new Process())
                            {
                                installer.StartInfo.FileName = path;
                                if (!string.IsNullOrEmpty(updateDialog.updateCmdArgs))
                                {
                                    installer.StartInfo.Arguments = updateDialog.updateCmdArgs;
                                }
                                installer.Start();
                                installer.WaitForExit();
                                updateDialog.LogToWindow(string.Format(Messages.Get("DoneWithExitCode"), installer.ExitCode));
                            }
                        }
                    }
                if (!string.IsNullOrEmpty(updateDialog.parentExecName))
                {
                    updateDialog.LogToWindow(Messages.Get("RunUpdatedApplication"), false);
                    var restart = new Process();
                    if (!updateDialog.service)
                    {
                        restart.StartInfo.FileName = updateDialog.parentExecName;
                        restart.Start();
                        updateDialog.LogToWindow(Messages.Get("Done"));
                    }
                    else
                    {
                        // The service name is quoted so that a name with spaces stays one
                        // argument: "My Host" becomes net start "My Host". The helper does not
                        // wait for net to finish.
                        restart.StartInfo.FileName = "net";
                        restart.StartInfo.Arguments = string.Format("start \"{0}\"", updateDialog.parentExecName);
                        restart.Start();
                        updateDialog.LogToWindow(Messages.Get("Done"));
                    }
                    restart.Dispose();
                }
                updateDialog.LogToWindow(Messages.Get("WillClosing"));
                // Leaves the final messages readable for five seconds before the form closes.
                Thread.Sleep(5000);
                updateDialog.Invoke(new MethodInvoker(updateDialog.Close));
            }
            catch (Exception ex)
            {
                updateDialog.LogToWindow(ex.ToString());
            }
        }
    }
}
