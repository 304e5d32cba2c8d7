/*
 * Lets an action block its worker thread while it shows a prompt and waits for the user to press a
 * button. Each AskUser overload wraps one or two commands that set a ManualResetEventSlim, plus
 * the content, in an InteractiveActionDescriptionVM. It then assigns a new
 * InteractiveActionDescription bound to it to Description on the UI dispatcher, waits on the
 * event, and clears the commands once the wait ends. WarnUser forwards to AskUser with the warning
 * flag set, and InformUser shows content without waiting. Because the waits block, these methods
 * must run off the UI thread, which has to stay free to process the click.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Base.Commands;

namespace Telvanex.Actions
{
    public abstract class InteractiveAction: ActionBase
    {
        #region Constructor
        protected InteractiveAction(string name) : base(name)
        {
        }
        #endregion

        #region Protected methods

        #region AskUser
        protected void AskUser(object uiContent, CancellationToken? ct = null)
        {
            // One "OK" button, no warning styling.
            AskUser("OK", uiContent, false, ct);
        }

        protected void AskUser(string btnString, object uiContent, bool showWarning = false, CancellationToken? ct = null)
        {
            // The event hands the answer from the UI thread, where the command runs, to this
            // thread. A supplied token also sets it, so cancellation ends the wait just like a
            // button press. When ct is null the using holds null and disposes nothing; otherwise
            // disposing the registration unhooks the callback before the event itself is disposed.
            using (var evt = new ManualResetEventSlim())
            using (ct.HasValue ? ct.Value.Register(() => evt.Set()) : (CancellationTokenRegistration?)null)
            {
                InteractiveActionDescriptionVM.CommandInfo cmd = new InteractiveActionDescriptionVM.CommandInfo(new DelegateCmd((_) => { evt.Set(); }), btnString);
                var vm = new InteractiveActionDescriptionVM(new[] { cmd }, uiContent, showWarning);
                // Dispatcher.Invoke runs synchronously, so the view is in place before the wait
                // below starts.
                Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
                evt.Wait();
                // Sets ShownCommands to null and notifies, so the view drops the buttons after the
                // answer is in.
                vm.ClearCommands();
            }
        }

        protected void AskUser(ConditionalButtonInfo btnInfo, object uiContent, bool showWarning = false, CancellationToken? ct = null)
        {
            using (var evt = new ManualResetEventSlim())
            using (ct.HasValue ? ct.Value.Register(() => evt.Set()) : (CancellationTokenRegistration?)null)
            {
                // The button's enabled state follows btnInfo.Condition. Forwarding
                // ConditionChanged to RaiseCanExecuteChanged lets the owner call
                // OnConditionChanged to make the UI re-query it.
                var cmd = new ConditionalDelegateCmd(() => { evt.Set(); }, btnInfo.Condition);
                btnInfo.ConditionChanged += (s, e) => cmd.RaiseCanExecuteChanged(s);
                InteractiveActionDescriptionVM.CommandInfo cmdInfo = new InteractiveActionDescriptionVM.CommandInfo(cmd, btnInfo.Text);
                var vm = new InteractiveActionDescriptionVM(new[] { cmdInfo }, uiContent, showWarning);
                Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
                evt.Wait();
                vm.ClearCommands();
            }
        }

        /// <summary>
        /// Two buttons with no cancellation. Returns the text of the pressed button, so a caller
        /// passing two identical strings cannot tell them apart.
        /// </summary>
        protected string AskUser(string btn1String, string btn2String, object uiContent, bool showWarning = false)
        {
            using (var evt1 = new ManualResetEventSlim())
            using (var evt2 = new ManualResetEventSlim())
            {
                InteractiveActionDescriptionVM.CommandInfo cmd1 = new InteractiveActionDescriptionVM.CommandInfo(new DelegateCmd((_) => { evt1.Set(); }), btn1String);
                InteractiveActionDescriptionVM.CommandInfo cmd2 = new InteractiveActionDescriptionVM.CommandInfo(new DelegateCmd((_) => { evt2.Set(); }), btn2String);
                var vm = new InteractiveActionDescriptionVM(new[] { cmd1, cmd2 }, uiContent, showWarning);
                Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
                // WaitAny returns the array index of the signalled handle: 0 for the first button,
                // 1 for the second.
                var waitResults = WaitHandle.WaitAny(new[] { evt1.WaitHandle, evt2.WaitHandle });
                vm.ClearCommands();
                return waitResults == 0 ? btn1String : btn2String;
            }
        }

        /// <summary>
        /// Like the two-string overload, but each button can be disabled by its own condition. It
        /// returns the pressed ConditionalButtonInfo instance itself and never uses warning
        /// styling.
        /// </summary>
        protected ConditionalButtonInfo AskUser(ConditionalButtonInfo btn1, ConditionalButtonInfo btn2, object uiContent)
        {
            using (var evt1 = new ManualResetEventSlim())
            using (var evt2 = new ManualResetEventSlim())
            {
                var btn1Cmd = new ConditionalDelegateCmd(() => { evt1.Set(); }, btn1.Condition);
                btn1.ConditionChanged += (s, e) => btn1Cmd.RaiseCanExecuteChanged(s);
                InteractiveActionDescriptionVM.CommandInfo cmd1 = new InteractiveActionDescriptionVM.CommandInfo(btn1Cmd, btn1.Text);

                var btn2Cmd = new ConditionalDelegateCmd(() => { evt2.Set(); }, btn2.Condition);
                btn2.ConditionChanged += (s, e) => btn2Cmd.RaiseCanExecuteChanged(s);
                InteractiveActionDescriptionVM.CommandInfo cmd2 = new InteractiveActionDescriptionVM.CommandInfo(btn2Cmd, btn2.Text);

                var vm = new InteractiveActionDescriptionVM(new[] { cmd1, cmd2 }, uiContent, false);
                Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
                var waitResults = WaitHandle.WaitAny(new[] { evt1.WaitHandle, evt2.WaitHandle });
                vm.ClearCommands();
                return waitResults == 0 ? btn1 : btn2;
            }
        }
        #endregion

        #region WarnUser

        /// <summary>
        /// Warning variant of the single "OK" prompt.
        /// </summary>
        protected void WarnUser(object uiContent, CancellationToken? ct = null)
        {
            AskUser("OK", uiContent, true, ct);
        }

        protected void WarnUser(string btnString, object uiContent, CancellationToken? ct = null)
        {
            AskUser(btnString, uiContent, true, ct);
        }

        protected void WarnUser(ConditionalButtonInfo btnInfo, object uiContent, CancellationToken? ct = null)
        {
            AskUser(btnInfo, uiContent, true, ct);
        }

        protected string WarnUser(string btn1String, string btn2String, object uiContent)
        {
            return AskUser(btn1String, btn2String, uiContent, true);
        }
        #endregion

        #region InformUser
        /// <summary>
        /// Shows content with no buttons and returns at once. The content stays visible until
        /// Description is replaced.
        /// </summary>
        protected void InformUser(object uiContent)
        {
            var vm = new InteractiveActionDescriptionVM(new InteractiveActionDescriptionVM.CommandInfo[0], uiContent, false);
            Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
        }
        /// <summary>
        /// Does not block. btnHandler runs on the UI thread on each click, and since the commands
        /// are never cleared the button stays usable.
        /// </summary>
        protected void InformUser(string btnString, System.Action btnHandler, object uiContent)
        {
            InteractiveActionDescriptionVM.CommandInfo cmd = new InteractiveActionDescriptionVM.CommandInfo(new DelegateCmd((_) => { btnHandler.Invoke(); }), btnString);
            var vm = new InteractiveActionDescriptionVM(new[] { cmd }, uiContent, false);
            Application.Current.Dispatcher.Invoke(() => { var view = new InteractiveActionDescription { DataContext = vm }; return Description = view; });
        }
        #endregion
        #endregion

        /// <summary>
        /// Pairs a button label with a predicate for whether the button may be pressed. The owner
        /// calls OnConditionChanged whenever the predicate's result may have changed.
        /// </summary>
        public class ConditionalButtonInfo
        {
            public string Text { get; }
            public System.Func<bool> Condition { get; }

            public ConditionalButtonInfo(string text, System.Func<bool> condition)
            {
                Text = text;
                Condition = condition;
            }

            public void OnConditionChanged()
            {
                ConditionChanged?.Invoke(this, System.EventArgs.Empty);
            }

            public event System.EventHandler<System.EventArgs> ConditionChanged;
        }
    }

   
}
