using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Telvanex.Base.Commands;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// View model for an interactive console. One command runs at a time on a worker task. Output
	/// is marshalled to the UI dispatcher once one is set.
	/// </summary>
	public class ConsoleVM : INotifyPropertyChanged, IConsole, System.IDisposable
	{
		private const string PROMPT = ">";
		private const int MAX_OUTPUT_SIZE = 1000;
		private const int MAX_CMD_HISTORY = 100;
		private readonly ILog logger;

		private string input = string.Empty;
		/// <summary>
		/// Holds at most MAX_OUTPUT_SIZE lines. WriteLine drops the oldest line once the list is
		/// full.
		/// </summary>
		private readonly ObservableCollection<string> output = new ObservableCollection<string>(new List<string>(MAX_OUTPUT_SIZE));
		private readonly Dictionary<string, IConsoleCommand> commands = new Dictionary<string, IConsoleCommand>();
		private bool isIdle = true;
		private Dispatcher uiDispatcher;
		private string prompt = PROMPT;
		/// <summary>
		/// Replaced on every Cancel. A command sees the source that was current when it called
		/// GetCancelToken.
		/// </summary>
		private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
		private readonly LinkedList<string> commandHistory = new LinkedList<string>();
		/// <summary>
		/// The entry selected while rotating through history. Null means nothing is selected, so
		/// the next Up starts at the most recent command.
		/// </summary>
		private LinkedListNode<string> historyCommand;
		/// <summary>
		/// Set only while a running command waits in ReadLine. While it is set, Enter feeds that
		/// read instead of starting a new command.
		/// </summary>
		private ReadToken readToken;

		public event PropertyChangedEventHandler PropertyChanged;

		public event System.EventHandler ExitRequested;

		/// Constructor
		public ConsoleVM()
		{
			this.logger = LogFactory.GetLogger(typeof(ConsoleVM));

			Output = new ReadOnlyObservableCollection<string>(output);
			EnterCmd = new DelegateCmd(ReadInput);
			UpCmd = new DelegateCmd(RotateHistoryUp);
			DownCmd = new DelegateCmd(RotateHistoryDown);
			CancelCmd = new DelegateCmd(_ => Cancel());
			ExitCmd = new DelegateCmd(_ => Exit());
			RegisterBuildInCommands();
		}

		/// <summary>
		/// This is the command, which should be executed when the user press the enter key.
		/// </summary>
		public ICommand EnterCmd { get; }
		/// <summary>
		/// This is the command, which should be executed when the user press the up key.
		/// </summary>
		public ICommand UpCmd { get; }
		/// <summary>
		/// This is the command, which should be executed when the user press the down key.
		/// </summary>
		public ICommand DownCmd { get; }
		/// <summary>
		/// This is the command, which should be executed when the user press the cancel key.
		/// </summary>
		public ICommand CancelCmd { get; }
		/// <summary>
		/// This is the command, which should be executed when the user press the exit key.
		/// </summary>
		public ICommand ExitCmd { get; }
		/// <summary>
		/// This is the output of the console.
		/// </summary>
		public ReadOnlyObservableCollection<string> Output { get; }
		/// <summary>
		/// This is the input of the console.
		/// </summary>
		public string Input
		{
			get { return this.input; }
			set
			{
				if (Equals(this.input, value)) return;

				this.input = value;
				NotifyPropertyChanged();
			}
		}

		public bool IsIdle
		{
			get { return this.isIdle; }
			set
			{
				if (this.isIdle != value)
				{
					this.isIdle = value;
					NotifyPropertyChanged();
				}
			}
		}
		// This is the prompt that prefixes all input and the output of the running command.
		public string Prompt
		{
			get { return this.prompt; }
			set
			{
				if (Equals(this.prompt, value)) return;

				this.prompt = value;
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Try to register a command
		/// </summary>
		/// <param name="command">the command</param>
		/// <returns>true, if the command was successful registered, otherwise false.</returns>
		public bool TryRegister(IConsoleCommand command)
		{
			// Duplicate keys are rejected, so the first registration of a key wins and the
			// built-in commands keep their keys. Keys are compared case-sensitively.
			var isRegistered = !this.commands.ContainsKey(command.CommandKey);
			if (isRegistered)
			{
				this.commands.Add(command.CommandKey, command);
			}
			return isRegistered;
		}
		/// <summary>
		/// Writes a message to the console.
		/// </summary>
		/// <param name="message"></param>
		public void WriteLine(string message = "")
		{
			Dispatch(() => {
				// At 1000 lines the oldest is removed before the add, so the count stays at 1000.
				// The check and the add run together inside the same dispatched action.
				if(this.output.Count == MAX_OUTPUT_SIZE)
				{
					this.output.RemoveAt(0);
				}
				this.output.Add(message);
			});
		}
		/// <summary>
		/// Writes an object to the console.
		/// </summary>
		/// <param name="obj"></param>
		public void WriteLine(object obj)
		{
			// A null obj throws NullReferenceException.
			WriteLine(obj.ToString());
		}
		/// <summary>
		/// Writes a formatted message to the console.
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteLine(string format, params object[] args)
		{
			WriteLine(string.Format(format, args));
		}
		/// <summary>
		/// Request input from the console. This method must be called from a IConsoleCommand.
		/// </summary>
		/// <param name="message">A message that is written to the console before the prompt. Use in combination with an empty_prompt to provide the user with a dialog like a simple input prompt.</param>
		/// <returns>The submitted input text</returns>
		/// <exception cref="System.InvalidOperationException">If no command is running</exception>
		/// <exception cref="ReadCancelledException">If the running command received a cancel request</exception>
		public string ReadLine(string message)
		{
			if(this.IsIdle)
			{
				throw new System.InvalidOperationException("Can only read line from active command");
			}
			// The console shows as idle while the command waits, so the user can type an answer.
			this.IsIdle = true;

			this.readToken = new ReadToken();
			string result;
			try
			{
				if(!string.IsNullOrEmpty(message))
				{
					WriteLine(message);
				}
				// Empty prompt during the read; PROMPT is restored afterwards.
				Prompt = string.Empty;

				// Cancel releases the blocking Wait. GetResult then throws ReadCancelledException.
				// The registration is disposed before the result is read.
				using(var registration = GetCancelToken().Register(() => this.readToken.Cancel()))
				{
					this.readToken.Wait();
				}

				// Runs on both the cancel path and the input path, so busy state and prompt are
				// restored before GetResult can throw.
				this.IsIdle = false;
				Prompt = PROMPT;
				result = this.readToken.GetResult();
			}
			finally
			{
				this.readToken.Dispose();
				this.readToken = null;
			}
			return result;
		}
		/// <summary>
		/// Clears the history of all submitted commands, which also removes the history from the ui.
		/// </summary>
		public void ClearCommandHistory()
		{
			this.commandHistory.Clear();
		}
		/// <summary>
		/// Removes all console output from the output list, which clears the ui.
		/// </summary>
		public void ClearOutput()
		{
			Dispatch(() => this.output.Clear());
		}
		/// <summary>
		/// The IConsoleCommand should periodically check whether the console was cancelled and return immediately.
		/// </summary>
		/// <returns></returns>
		public CancellationToken GetCancelToken()
		{
			return cancelTokenSource.Token; // must be a new token as it is cancelled after each call.
		}
		/// <summary>
		/// Cancels the running command.
		/// </summary>
		public void Cancel()
		{
			// Swap before cancelling so a command started after this call gets a fresh token.
			// Tokens taken earlier stay cancelled.
			var previousSource = cancelTokenSource;
			cancelTokenSource = new CancellationTokenSource();
			previousSource.Cancel();
			previousSource.Dispose();
		}
		/// <summary>
		/// Cancels the running command and prepares the console for shutdown. This should be called just before the app exits.
		/// </summary>
		public void Exit()
		{
			// The running command is cancelled before listeners react to the exit request.
			Cancel();
			ExitRequested?.Invoke(this, System.EventArgs.Empty);
		}

		internal void SetDispatcher(Dispatcher dispatcher)
		{
			this.uiDispatcher = dispatcher;
		}
		/// <summary>
		/// Without a dispatcher the action runs synchronously on the calling thread, which may be a
		/// worker. With one it is queued, so WriteLine returns before the line appears.
		/// </summary>
		private void Dispatch(System.Action action)
		{
			if(this.uiDispatcher != null)
			{
				this.uiDispatcher.BeginInvoke(action);
			}
			else
			{
				action();
			}
		}

		private void RegisterBuildInCommands()
		{
			TryRegister(new ClearCommand(this));
			TryRegister(new HelloCommand(this));
			TryRegister(new ExitCommand(this));
			TryRegister(new WatchCommand(this));
			TryRegister(new HelpCommand(this));
		}

		private static readonly char[] argSplitter = new[] {' '};
		/// <summary>
		/// The continuation is scheduled on the caller's SynchronizationContext.
		/// TaskScheduler.FromCurrentSynchronizationContext throws if there is none.
		/// </summary>
		private void RunCommand()
		{
			// Input is captured and cleared before the task starts, so the user can type while the
			// command runs.
			var commandLine = Input;
			Input = string.Empty;
			IsIdle = false;
			Task.Run(() => Execute(commandLine)).ContinueWith(delegate(Task cmdTask) {
				if (cmdTask.IsFaulted)
				{
					PrintError(cmdTask.Exception);
				}

				IsIdle = true;
				Prompt = PROMPT;
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		private void SetReadInput()
		{
			var text = Input;
			// Echoes the answer to the output, since the prompt is empty during a read.
			WriteLine(text);

			Input = string.Empty;
			readToken?.SetInput(text);
		}
		private void ReadInput(object obj)
		{
			if(this.readToken != null)
			{
				SetReadInput();
				return;
			}
			RunCommand();
		}
		private void PrintError(System.AggregateException exception)
		{
			// Every inner exception is printed and marked handled, so Handle never rethrows. Each
			// one prints its message, stack trace and a blank line.
			exception.Handle(exc => {
				WriteLine(exc.Message);
				WriteLine(exc.StackTrace);
				WriteLine(string.Empty);
				return true;
			});
		}
		private void Execute(string commandLine)
		{
			this.logger.Info("The user entered the next input from the command line: " + commandLine);

			// The line is echoed even when it turns out to be blank.
			WriteLine("{0} {1}", PROMPT, commandLine);

			// Splits into at most two parts, e.g. "watch -n 5 hello" gives ["watch", "-n 5
			// hello"]. A space-only line gives none and is neither recorded nor run.
			var commandSplit = commandLine.Split(argSplitter, 2, System.StringSplitOptions.RemoveEmptyEntries);
			if(commandSplit.Length == 0)
			{
				return;
			}
			// Recorded before execution, so a command that throws still appears in history.
			RecordCommandHistory(commandLine);

			var commandKey = commandSplit[0];
			if(this.commands.TryGetValue(commandKey, out var command))
			{
				// Runs on the worker task, not the UI thread.
				command.Execute(commandSplit.Length == 1 ? string.Empty : commandSplit[1]);
			}
			else
			{
				WriteLine("Unknown command: " + commandKey);
			}
		}
		private void RecordCommandHistory(string commandLine)
		{
			// A command is skipped only when the user recalled the newest entry and resubmitted it
			// unchanged. Typing the same text again appends a duplicate.
			var alreadyRecorded = this.historyCommand != null && this.historyCommand == this.commandHistory.Last && string.CompareOrdinal(commandLine, this.historyCommand.Value) == 0;
			if(!alreadyRecorded)
			{
				// Keeps at most 100 entries, dropping the oldest.
				if(this.commandHistory.Count == MAX_CMD_HISTORY)
				{
					this.commandHistory.RemoveFirst();
				}
				this.commandHistory.AddLast(commandLine);
			}
			this.historyCommand = null; // always reset so the most recent command gets selected when rotating next time
		}
		private void RotateHistoryDown(object obj)
		{
			// Moving past the newest entry clears both the selection and Input. Down with nothing
			// selected stays null.
			this.historyCommand = this.historyCommand?.Next;
			this.Input = this.historyCommand?.Value ?? string.Empty;
		}
		private void RotateHistoryUp(object obj)
		{
			// At the oldest entry Previous is null, so the selection stays put. An empty history
			// leaves Input unchanged.
			var candidate = this.historyCommand == null ? this.commandHistory.Last : this.historyCommand.Previous;
			if(candidate != null)
			{
				this.historyCommand = candidate;
			}

			if(this.historyCommand != null)
			{
				this.Input = this.historyCommand.Value;
			}
		}

		private void NotifyPropertyChanged([CallerMemberName] string name = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#region BuildInCommands
		/// <summary>
		/// "hello world" blocks the worker for about 3 seconds. "hello exception" throws, which
		/// exercises PrintError.
		/// </summary>
		private class HelloCommand : IConsoleCommand
		{
			private readonly ConsoleVM console;

			public HelloCommand(ConsoleVM console)
			{
				this.console = console;
			}

			public string CommandKey
			{
				get { return "hello"; }
			}
			public void Execute(string argString)
			{
				switch(argString.Trim().ToLower())
				{
					case "": console.WriteLine("Hi there!"); break;
					case "world":
						console.WriteLine("Waiting for the world to answer...");
						for(var i = 0; i < 2; i++)
						{
							Thread.Sleep(1000);
							console.WriteLine("still listening...");
						}
						Thread.Sleep(1000);
						console.WriteLine("Sorry, nobody home :-(");
						break;
					case "exception": throw new System.Exception("This is an exception");
					default: console.WriteLine("Who is \"" + argString + "\" ??"); break;
				}
			}
		}
		private class ClearCommand : IConsoleCommand
		{
			private readonly ConsoleVM console;

			public ClearCommand(ConsoleVM console)
			{
				this.console = console;
			}

			public string CommandKey => "clear";

			public void Execute(string argString)
			{
				// Targets are compared after Trim and are case-sensitive.
				switch(argString.Trim())
				{
					case "":
					case "all":
						this.console.ClearOutput();
						this.console.ClearCommandHistory();
						break;
					case "hist":
					case "history":
						this.console.ClearCommandHistory();
						break;
					case "out":
					case "output":
						this.console.ClearOutput();
						break;
					default:
						this.console.WriteLine("unknow clear target: {0}", argString);
						break;
				}
			}
		}
		private class ExitCommand : IConsoleCommand
		{
			private readonly ConsoleVM console;

			public ExitCommand(ConsoleVM console)
			{
				this.console = console;
			}

			public string CommandKey => "exit";

			public void Execute(string argString)
			{
				this.console.Exit();
			}
		}
		private class WatchCommand : IConsoleCommand
		{
			private const string HelpMessage = "Usage: watch [-n intervall] <command>";
			private const string IntervalParam = "-n";
			private readonly ConsoleVM console;

			public string CommandKey => "watch";

			public WatchCommand(ConsoleVM console)
			{
				this.console = console;
			}

			public void Execute(string argString)
			{
				if(string.IsNullOrWhiteSpace(argString))
				{
					console.WriteLine(HelpMessage);
					return;
				}

				// Splits on single spaces. E.g. "-n 5 hello world" gives commandKey "hello" and
				// rest "world". The default interval is 2 seconds.
				var split = argString.Split(argSplitter);
				var commandKey = split[0];
				var rest = string.Join(new string(argSplitter), split.Skip(1));

				double intervall = 2;
				// check for interval param (it is an optional param)
				if(split[0].Equals(IntervalParam))
				{
					// The interval is parsed with the current culture. Fractions are allowed: 0.5
					// sleeps 500 ms.
					if(split.Length < 3 || !double.TryParse(split[1], out intervall))
					{
						console.WriteLine(HelpMessage);
						return;
					}
					commandKey = split[2];
					rest = string.Join(new string(argSplitter), split.Skip(3));
				}

				if(!console.commands.TryGetValue(commandKey, out var command))
				{
					console.WriteLine("Command " + commandKey + " not found.");
					console.WriteLine(HelpMessage);
					return;
				}
				// Only the exact WatchCommand type is rejected.
				if(command.GetType() == typeof(WatchCommand))
				{
					console.WriteLine("Cannot watch the watch command");
					console.WriteLine(HelpMessage);
					return;
				}

				// The token is fetched once. Cancellation is checked only between iterations, so
				// after Cancel the current command and a full sleep may still run.
				var cToken = console.GetCancelToken();
				while(!cToken.IsCancellationRequested)
				{
					console.ClearOutput();
					console.WriteLine($"Watch: {commandKey} \tInterval: {intervall}s");
					command.Execute(rest);
					Thread.Sleep((int) (intervall * 1000));
				}
			}
		}
		private class HelpCommand : IConsoleCommand
		{
			private readonly ConsoleVM console;
			public string CommandKey => "plshelp";

			public HelpCommand(ConsoleVM console)
			{
				this.console = console;
			}

			/// <summary>
			/// prints the description of all buildin-commands
			/// </summary>
			/// <param name="argString"></param>
			public void Execute(string argString)
			{
				console.WriteLine("These are all registered commands:");
				foreach(var command in console.commands.Values)
				{
					// Prints each key with its implementing type name.
					console.WriteLine($"{command.CommandKey}: {command.GetType().Name}");
				}
			}
		}
		#endregion

		~ConsoleVM()
		{
			// Passes false, so the token source and read handle are released only through Dispose.
			Dispose(disposing: false);
		}
		/// <inheritdoc />
		public void Dispose()
		{
			Dispose(disposing: true);
			System.GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				cancelTokenSource.Dispose();
				this.readToken?.Dispose();
			}
		}

		/// <summary>
		/// One-shot handshake between the command thread (Wait) and the UI thread (SetInput or
		/// Cancel). In GetResult a cancel takes precedence over input.
		/// </summary>
		private sealed class ReadToken : System.IDisposable
		{
			private bool isCancelled;
			private string input;
			private ManualResetEvent waitHandle;

			public ReadToken()
			{
				this.waitHandle = new ManualResetEvent(false);
			}

			/// <inheritdoc />
			public void Dispose()
			{
				this.waitHandle.Dispose();
				this.waitHandle = null;
			}

			internal void Cancel()
			{
				this.isCancelled = true;
				this.waitHandle.Set();
			}
			internal string GetResult()
			{
				if(this.isCancelled)
				{
					throw new ReadCancelledException("Command cancelled");
				}
				return this.input;
			}
			internal void SetInput(string input)
			{
				this.input = input;
				// After Dispose the handle is null, so a late SetInput only stores the text.
				this.waitHandle?.Set();
			}
			internal void Wait()
			{
				this.waitHandle.WaitOne();
			}
		}
	}
}
