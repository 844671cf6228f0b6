using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;

using VideoOS.Platform;
using VideoOS.Platform.Admin;

using VideoOS.Platform.RuleAction;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using SPCMipPlugin.Utility;

namespace SPCMipPlugin.Admin.Manager
{
	/// <summary>Action manager adding SPC panel actions to the rule.
	/// <para>Action manager classes are initialized on demand. For a given rule configuration, added actions from all action manager objects are actionitems in the rule configuration.
	/// </para></summary>
	public class SPCPanelActionMgr : ActionManager
	{
		/// <summary>
		/// Static, so IDs registered by one manager instance can be resolved by any other
		/// instance's ExecuteAction. Filled only by AddAction and never cleared.
		/// </summary>
		static Dictionary<Guid, actionDef> definedActions = new Dictionary<Guid, actionDef>();

		private Guid actPANEL_ACT_SILENCE = new Guid("8B4148E0-007E-4316-B276-F38398DA5C89");
		private Guid actOUTPUT_ACT_CLEAR = new Guid("6D50E30F-4364-43FE-B0C2-74C3C0BF61E8");
		private Guid actOUTPUT_ACT_SET = new Guid("DBB23087-DCC3-4D8D-B7E6-D21B2694D914");

		/// <summary>Base object specifying the internal action (system command) and the type of item it affects</summary>
		private class actionDef
		{
			/// <summary>system action for rule</summary>
			public string action;
			/// <summary>type of item to affect</summary>
			public string actionType;
		}

		/// <summary>Constructor for actionManager object. Must not interact with the UI directly</summary>
		public SPCPanelActionMgr( )
		{
			PluginTrace.Trace("SPCPanelActionMgr()");
		}

		/// <summary>convert raw MIP action definitions into Admin form.</summary>
		private void AddAction(Collection<ActionDefinition> allActions, string action, string actionType )
		{
			// Text keys carry a "RULE_" prefix. For example, "AREA_ACT_SET" is looked up as
			// "RULE_AREA_ACT_SET".
			var ruleTextId = "RULE_" + action;
			var ruleText = SPCMipPlugin.Utility.MetaConfig.getText(ruleTextId);
			// getText gives the key back unchanged when no text exists for it. Such actions are
			// left out of the rule list and are never registered.
			if ( ruleText == ruleTextId )
				return;

			// The ID comes from the key, so it stays the same on every call. That keeps rule
			// configurations pointing at the same action.
			var ID = SPCMipPlugin.Utility.MetaConfig.GenerateID(ruleTextId);
			PluginTrace.Trace(string.Format("Add Rule Command: {0} - {1} - {2}",ID,action,ruleText));
			allActions.Add(new ActionDefinition
			{
				Id = ID,
				// use actual system action programmed in the client
				Name = SPCMipPlugin.Utility.MetaConfig.getText(action),
				// build the rule action definition text for the operator (short text)
				SelectionText = ruleText.Replace("{0}", SPCMipPlugin.Utility.MetaConfig.getText(actionType + "_SINGLE")),
				// build precise rule action definition text for the operator (for the documentation)
				DescriptionText = ruleText,
				ActionItemKind = new ActionElement
				{
					DefaultText = SPCMipPlugin.Utility.MetaConfig.getText(actionType + "_SINGLE"),
					ItemKinds = new Collection<Guid>() { SPCMipPlugin.Utility.MetaConfig.GetKindFromType(actionType) }
				}
			});

			// GetActionDefinitions can be called repeatedly. This check stops Dictionary.Add from
			// throwing on an ID that is already registered.
			if (!definedActions.ContainsKey(ID)) {
				definedActions.Add(ID, new actionDef() {
					action = action,
					actionType = actionType
				});
			}
		}


		/// <summary>Add the actions to all action groups</summary>
		public override Collection<ActionDefinition> GetActionDefinitions( )
		{
			// A new collection is built on each call. Order here decides the order the actions are
			// offered in.
			Collection<ActionDefinition> allPanelActions = new Collection<ActionDefinition>();

			AddAction(allPanelActions, "PANEL_ACT_SILENCE", "PANEL" );
			AddAction(allPanelActions, "PANEL_ACT_RESET_ALERTS", "PANEL");

			// actionType must be one of the strings ExecuteAction dispatches on: PANEL, AREA,
			// ZONE, DOOR or OUTPUT.
			AddAction(allPanelActions, "AREA_ACT_UNSET", "AREA");
			AddAction(allPanelActions, "AREA_ACT_SET_A", "AREA");
			AddAction(allPanelActions, "AREA_ACT_SET_B", "AREA");
			AddAction(allPanelActions, "AREA_ACT_SET", "AREA");

			AddAction(allPanelActions, "ZONE_ACT_INHIBIT", "ZONE");
			AddAction(allPanelActions, "ZONE_ACT_DEINHIBIT", "ZONE");
			AddAction(allPanelActions, "ZONE_ACT_ISOLATE", "ZONE");
			AddAction(allPanelActions, "ZONE_ACT_DEISOLATE", "ZONE");
			AddAction(allPanelActions, "ZONE_ACT_RESTORE", "ZONE");

			AddAction(allPanelActions, "DOOR_ACT_NORMAL", "DOOR");
			AddAction(allPanelActions, "DOOR_ACT_OPENPERM", "DOOR");
			AddAction(allPanelActions, "DOOR_ACT_LOCK", "DOOR");
			AddAction(allPanelActions, "DOOR_ACT_OPENTEMP", "DOOR");

			AddAction(allPanelActions, "OUTPUT_ACT_CLEAR", "OUTPUT" );
			AddAction(allPanelActions, "OUTPUT_ACT_SET", "OUTPUT");

			return allPanelActions;
		}

		/// <summary>
		/// We have to respond to actions dispatched (driven) by the Rules Engine in the management client (SPCActionRuleEngine)
		/// Create the SPC panel pass through messaging to SPCMipPlugin by dispatching the equivalent message to the items.
		/// Conversely, it is the responsibility of the SPCMipPlugin to be aware of the requests and 'do stuff'.
		/// </summary>
		/// <param name="actionId">unique id of the SPC panel action</param>
		/// <param name="actionItems">targets to affect</param>
		/// <param name="sourceEvent">event that triggered this command (not used)</param>
		public override void ExecuteAction(Guid actionId, Collection<FQID>actionItems, BaseEvent sourceEvent)
		{
			actionDef act;
			// An ID that was never registered through AddAction is silently ignored.
			if (definedActions.TryGetValue(actionId, out act )) {
				PluginTrace.Trace(string.Format("Rule Command: {0} - {1} - {2}", actionId, act.action, act.actionType));

				// The raw action key, not the display text, travels as the command. The same
				// message object goes to every target item.
				Message msg = new Message(MessageId.Control.TriggerCommand, act.action );

				// Each type has its own item manager. All targets are sent to that manager
				// whatever their real kind, and an actionType with no branch here sends nothing.
				if (act.actionType == "PANEL") {
					var mgr = SPCMipPluginDefinition.SPC_PanelItemMgr;
					foreach (var item in actionItems)
						mgr.TriggerReceiver(msg, item, null);
				}
				if (act.actionType == "AREA") {
					var mgr = SPCMipPluginDefinition.SPC_AreaItemMgr;
					foreach (var item in actionItems)
						mgr.TriggerReceiver(msg, item, null);
				}
				if (act.actionType == "ZONE") {
					var mgr = SPCMipPluginDefinition.SPC_ZoneItemMgr;
					foreach (var item in actionItems)
						mgr.TriggerReceiver(msg, item, null);
				}
				if (act.actionType == "DOOR") {
					var mgr = SPCMipPluginDefinition.SPC_DoorItemMgr;
					foreach (var item in actionItems)
						mgr.TriggerReceiver(msg, item, null);
				}
				if (act.actionType == "OUTPUT") {
					var mgr = SPCMipPluginDefinition.SPC_OutputItemMgr;
					foreach (var item in actionItems)
						mgr.TriggerReceiver(msg, item, null);
				}
			}
		}
	}
}
