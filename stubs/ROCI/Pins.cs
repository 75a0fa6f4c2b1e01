// Stand-in for the pins of the ROCI framework (the maker's, served by no registry): a module takes commands through
// its CommandPin fields, each CommandPin type with a GetInput(..) that takes its own type of Command.
using System;

namespace ROCI.Pins
{
	public abstract class CommandPin
	{
	}
}

namespace ROCI.Pins.Commands
{
	// Marks the fields and properties of a Command that a script sets
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CommandParameterAttribute : Attribute
	{
	}

	// The base class of every command. PinName tells which pin it goes to (Instance.Command, or Label and GoCode for
	// the flow of the script), and OnFailureJumpToLabel names the Label that the script goes on at when it fails.
	public abstract class Command
	{
		public string PinName;

		[CommandParameter]
		public string OnFailureJumpToLabel = string.Empty;
	}
}
