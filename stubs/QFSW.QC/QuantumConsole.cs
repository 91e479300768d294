// Stand-in for the Quantum Console component and its key bindings asset: shown or hidden, keeps a log, runs typed lines.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace QFSW.QC
{
    /// <summary>The console's key bindings asset.</summary>
    public class QuantumKeyConfig : ScriptableObject
    {
    }

    /// <summary>
    /// The console: shown or hidden, it keeps a log of what it printed (each line also goes to stdout) and runs
    /// lines through <see cref="QuantumConsoleProcessor"/>.
    /// </summary>
    public class QuantumConsole : MonoBehaviour
    {
        public QuantumKeyConfig KeyConfig;

        /// <summary>Raised by every Activate / Deactivate.</summary>
        public event Action OnActivate;
        public event Action OnDeactivate;

        private bool _active = true;
        private List<string> _log;

        public bool IsActive => _active;

        /// <summary>The lines printed so far, oldest first.</summary>
        public IReadOnlyList<string> Log => _log ?? (IReadOnlyList<string>)Array.Empty<string>();

        /// <summary>The back-quote key shows or hides the console.</summary>
        private void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || !keyboard[UnityEngine.InputSystem.Key.Backquote].wasPressedThisFrame) return;
            if (_active) Deactivate();
            else Activate();
        }

        public void Activate()
        {
            _active = true;
            OnActivate?.Invoke();
        }

        public void Deactivate()
        {
            _active = false;
            OnDeactivate?.Invoke();
        }

        /// <summary>Adds a line to the log and writes it to stdout.</summary>
        public void LogToConsole(string logText)
        {
            (_log ??= new List<string>()).Add(logText);
            System.Console.WriteLine(logText);
        }

        /// <summary>
        /// Runs a typed line: echoes it, then prints and returns what the command returned (null when it returned
        /// nothing), or the error when the line or the command failed.
        /// </summary>
        public string InvokeCommand(string commandString)
        {
            if (string.IsNullOrWhiteSpace(commandString))
                return null;
            LogToConsole("> " + commandString);
            string output;
            try
            {
                object result = QuantumConsoleProcessor.InvokeCommand(commandString);
                output = result?.ToString();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                output = $"{e.InnerException.GetType().Name}: {e.InnerException.Message}";
                System.Console.WriteLine(e.InnerException);
            }
            catch (ArgumentException e)
            {
                output = e.Message;
            }
            if (!string.IsNullOrEmpty(output))
                LogToConsole(output);
            return output;
        }
    }
}
