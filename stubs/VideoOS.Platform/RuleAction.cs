// Stand-in for the host SDK's rule action types.
using System;
using System.Collections.ObjectModel;

namespace VideoOS.Platform.RuleAction
{
    public abstract class ActionManager
    {
        public abstract Collection<ActionDefinition> GetActionDefinitions();

        public abstract void ExecuteAction(Guid actionId, Collection<FQID> actionItems, Data.BaseEvent sourceEvent);
    }

    public class ActionDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SelectionText { get; set; }
        public string DescriptionText { get; set; }
        public ActionElement ActionItemKind { get; set; }
    }

    public class ActionElement
    {
        public string DefaultText { get; set; }
        public Collection<Guid> ItemKinds { get; set; }
    }
}
