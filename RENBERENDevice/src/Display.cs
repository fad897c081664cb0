/*
 * Abstract display contract: subclasses set up, then enable with string data.
 */
using System;
using System.Collections.Generic;

namespace RENBEREN.Device
{
	public abstract class Display
	{
		public abstract void Initialize();
		public abstract void EnableDisplay(Dictionary<String,String> data);
	}
}
