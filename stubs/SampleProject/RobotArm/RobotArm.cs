// The module of the sample ROCI project: a robot arm that moves to named places and grips. The arm itself is a device,
// so its pins only tell what the arm is told to do.
using System;
using ROCI.Tasks.Modules;
using ROCI.Pins;
using ROCI.Pins.Commands;

namespace SampleProject
{
	public enum GripForce
	{
		Soft,
		Firm,
		Hard
	}

	public class MoveCommand : Command
	{
		[CommandParameter]
		public string Target;

		[CommandParameter]
		public int Speed = 10;
	}

	public class GripCommand : Command
	{
		[CommandParameter]
		public bool Close = true;

		[CommandParameter]
		public GripForce Force = GripForce.Firm;
	}

	public class MovePin : CommandPin
	{
		public void GetInput(MoveCommand command)
		{
			Console.WriteLine(command.PinName + ": moving to " + command.Target + " at speed " + command.Speed);
		}
	}

	public class GripPin : CommandPin
	{
		public void GetInput(GripCommand command)
		{
			Console.WriteLine(command.PinName + ": " + (command.Close ? "closing" : "opening") + " the gripper, " + command.Force);
		}
	}

	public class RobotArm : Module
	{
		public MovePin Move = new MovePin();
		public GripPin Grip = new GripPin();
	}
}
