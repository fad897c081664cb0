/*
 * Pairs an action name with a string-keyed data dictionary and, through process, hands both to a
 * given implementation's ProcessAction. DeviceManager builds one per request.
 */
using System;
using System.Collections.Generic;

namespace RENBEREN.Device
{
	public class DeviceAction
	{
		private String _actionName;
		private Dictionary<String,String> _action = null;


		public DeviceAction (String actionName, Dictionary<String,String> actionData)
		{
			_actionName = actionName;
			// Keeps the caller's dictionary reference, so later changes by the caller show up
			// here.
			_action = actionData;
		}

		public String ActionName {
			get {
				return _actionName;
			}
			set {
				_actionName = value;
			}
		}

		public Dictionary<String,String> Action {
			get {
				return _action;
			}
			set {
				_action = value;
			}
		}

		public void process(IDeviceImplementation implementation) {
			implementation.ProcessAction (_actionName, _action);
		}
	}
}
