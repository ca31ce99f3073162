// Stand-in for the host program's API: the core of ABB.Robotics.RobotStudio (projects and their
// objects, the log, options, progress), its Diagnostics logger and its Environment (windows, status
// bar), only the members the graphics service uses plus the few setters a start or test drives.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ABB.Robotics.RobotStudio
{
	public delegate void ProgressNotification(double progress);

	public interface IProgressCallback
	{
		void SetProgress(double progress);
	}

	/// <summary>Base of the objects of a project (station objects derive from it).</summary>
	public class ProjectObject
	{
		public virtual string Name { get; set; }

		/// <summary>The owner of this object; set by the collection that holds it.</summary>
		public virtual ProjectObject Parent { get; set; }

		/// <summary>Set when a tag filter hides this object in graphics.</summary>
		public virtual bool TagHidden { get; set; }

		public bool TagVisible() => !TagHidden;

		/// <summary>This object or the first of its parents that is a <see cref="Project"/>.</summary>
		public Project ContainingProject => GetInternalParentOfType<Project>(true);

		/// <summary>The nearest parent of type <typeparamref name="T"/> (starting at this object when
		/// <paramref name="includeSelf"/> is set), or null.</summary>
		public T GetInternalParentOfType<T>(bool includeSelf = false) where T : class
		{
			for (var o = includeSelf ? this : Parent; o != null; o = o.Parent)
				if (o is T found) return found;
			return null;
		}
	}

	public class Project : ProjectObject
	{
		static Project _activeProject;

		public static event EventHandler ActiveProjectChanged;

		public static Project ActiveProject
		{
			get => _activeProject;
			set
			{
				_activeProject = value;
				ActiveProjectChanged?.Invoke(value, EventArgs.Empty);
			}
		}
	}

	/// <summary>Values match the severities the native engine reports.</summary>
	public enum LogMessageSeverity { Information = 0, Error = 2 }

	public class LogMessage
	{
		public LogMessage(string text, LogMessageSeverity severity) { Text = text; Severity = severity; }
		public string Text { get; }
		public LogMessageSeverity Severity { get; }
		public override string ToString() => $"{Severity}: {Text}";
	}

	/// <summary>The user-visible log: prints each message and keeps it in <see cref="Messages"/>.</summary>
	public static class Logger
	{
		public static List<LogMessage> Messages { get; } = new List<LogMessage>();

		public static void AddMessage(string text) => AddMessage(new LogMessage(text, LogMessageSeverity.Information));

		public static void AddMessage(LogMessage message)
		{
			lock (Messages) Messages.Add(message);
			Console.WriteLine(message);
		}
	}

	/// <summary>User options by category and key, preset with the defaults of the keys the service reads.</summary>
	public static class Options
	{
		static readonly Dictionary<(string, string), object> _values = new Dictionary<(string, string), object>
		{
			[("RobotStudio", "Graphics.ShadowTextureSize")] = 2048,
			[("RobotStudio", "Graphics.DefaultFont")] = "Consolas",
			[("RobotStudio", "Graphics.Rift.Mirror")] = true,
			[("RobotStudio", "Graphics.Rift.Quality")] = 100,
			[("RobotStudio", "Graphics.Stereo.DisableAA")] = false,
		};

		/// <summary>The value, or null for an unknown key.</summary>
		public static object GetValue(string category, string key)
		{
			lock (_values) return _values.TryGetValue((category, key), out var value) ? value : null;
		}

		public static void SetValue(string category, string key, object value)
		{
			lock (_values) _values[(category, key)] = value;
		}
	}
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
	/// <summary>The application's error log: prints each entry and keeps it in <see cref="Messages"/>.
	/// With <c>notifyUser</c> the entry also goes to the user-visible <see cref="Logger"/>.</summary>
	public static class ApplicationLogger
	{
		static readonly HashSet<string> _logged = new HashSet<string>();

		public static List<string> Messages { get; } = new List<string>();

		public static void LogException(Exception ex, bool notifyUser = false) => Log(null, ex, notifyUser, false);
		public static void LogException(string message, Exception ex) => Log(message, ex, false, false);
		/// <summary>Logs only the first time the same message and exception come.</summary>
		public static void LogExceptionOnce(Exception ex, bool notifyUser) => Log(null, ex, notifyUser, true);
		public static void LogExceptionOnce(string message, Exception ex, bool notifyUser = false) => Log(message, ex, notifyUser, true);

		static void Log(string message, Exception ex, bool notifyUser, bool once)
		{
			string text = (message != null ? message + ": " : "") + ex.GetType().Name + ": " + ex.Message;
			lock (Messages)
			{
				if (once && !_logged.Add(text)) return;
				Messages.Add(text);
			}
			Console.Error.WriteLine(text);
			if (notifyUser)
				Logger.AddMessage(new LogMessage(text, LogMessageSeverity.Error));
		}
	}
}

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>The host's main window: its status bar and the document windows it holds.</summary>
	public static class UIEnvironment
	{
		public static UIStatusBar StatusBar { get; } = new UIStatusBar();
		public static WindowCollection Windows { get; } = new WindowCollection();
	}

	public class UIStatusBar
	{
		public string Text { get; set; }
	}

	public class WindowCollection
	{
		readonly List<Window> _windows = new List<Window>();

		/// <summary>The window whose content is <paramref name="control"/>, or null.</summary>
		public Window this[Control control] { get { lock (_windows) return _windows.Find(w => w.Control == control); } }

		public void Add(Window window) { lock (_windows) _windows.Add(window); }
		internal void Remove(Window window) { lock (_windows) _windows.Remove(window); }
	}

	/// <summary>A document window around a control.</summary>
	public class Window
	{
		public Window(Control control) { Control = control; }

		public Control Control { get; }

		public event EventHandler Closed;

		/// <summary>Removes the window from <see cref="UIEnvironment.Windows"/> and raises <see cref="Closed"/>.</summary>
		public void Close()
		{
			UIEnvironment.Windows.Remove(this);
			Closed?.Invoke(this, EventArgs.Empty);
		}
	}
}
