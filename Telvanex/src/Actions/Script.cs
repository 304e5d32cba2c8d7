/*
 * A fixed bundle of actions with display order, name, category and help topic. Enable and Disable
 * first pass the new state to the IsEnabledChanged subscriber, then make the same call on each
 * action in enumeration order.
 */
using System.Collections;
using System.Collections.Generic;
using Telvanex.Shared;

namespace Telvanex.Actions
{
    public class Script : IScript
    {
        public Script(int displayOrder, string name, ScriptCategory category, IEnumerable<ActionBase> actions, string helpKeyword = null, bool autoUnload = false, System.Action action = null)
        {
            DisplayOrder = displayOrder;
            Name = name;
            this.Category = category;
            this.Actions = actions;
            this.HelpTopic = helpKeyword;
            this.AutoUnload = autoUnload;
        }

        public int DisplayOrder { get; }
        public string Name { get; }

        /// <summary>
        /// The interface view returns the same action sequence, typed as objects.
        /// </summary>
        IEnumerable<object> IScript.Actions => this.Actions;
        public IEnumerable<ActionBase> Actions { get; }
        public string HelpTopic { get; }
        public bool AutoUnload { get; }
        public System.Action<bool> IsEnabledChanged { get; set; }

        public void Disable()
        {
            this.IsEnabledChanged?.Invoke(false);

            foreach (var action in this.Actions)
            {
                action.Disable();
            }
        }

        public void Enable()
        {
            this.IsEnabledChanged?.Invoke(true);

            foreach (var action in this.Actions)
            {
                action.Enable();
            }
        }

        /// <summary>
        /// Only the category can change after construction, and only from within the assembly.
        /// </summary>
        public ScriptCategory Category { get; internal set; }
    }
}
