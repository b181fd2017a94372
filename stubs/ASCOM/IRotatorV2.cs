// Stand-in for the ASCOM Platform's rotator interface: the members that the driver implements.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public interface IRotatorV2
    {
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        void Dispose();
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        bool CanReverse { get; }
        void Halt();
        bool IsMoving { get; }
        void Move(float Position);
        void MoveAbsolute(float Position);
        float Position { get; }
        bool Reverse { get; set; }
        float StepSize { get; }
        float TargetPosition { get; }
    }
}
