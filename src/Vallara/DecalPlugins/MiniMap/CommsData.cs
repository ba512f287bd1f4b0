/*
 * Holds one message: a command name, keyed string content, and raw text.
 */
using System.Collections.Generic;

namespace Vallara.DecalPlugins.MiniMap {
	public struct CommsData {
		internal string Command;
		internal Dictionary<string, string> Content;
		internal string Raw;
	}


}
