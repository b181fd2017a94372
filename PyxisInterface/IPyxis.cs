/*
 * Declares the members every Pyxis device implementation must offer: connection state, move and
 * home commands with their status flags, park and sleep control, and read-only settings, plus an
 * enum naming three device types.
 */
using System.Collections.Generic;
using System;
using PyxisInterface.PyxisDevices;
using System.EnterpriseServices;


namespace PyxisInterface
{
    public interface IPyxis
    {

        bool Connected
        { get; set; }
        
        string Name
        { get; }

        bool CanReverse
        { get; }

        void Halt();

        void Park();

        bool IsMoving
        {
            get;
        }

        bool IsHoming
        {
            get;
        }
        
        void Home();

        void PutToSleep();
        
        void Wake();

        void Move(float Position);
        
        void MoveAbsolute(float Position);

        float Position
        { get; }

        bool Reverse
        { get; set; }

        /// <summary>
        /// Hands back settings as a PyxisData object.
        /// </summary>
        PyxisData SetupDialog();
        
        float StepSize
        { get; }

        float TargetPosition
        { get; }

        double SkyPAOffset
        { get; }

        bool HomeOnStart
        { get; }

        double ParkPosition
        { get; }

        List<Guid> ConnectedClients
        { get; }

    }

    /// <summary>
    /// Given to PyxisSelector.GetInstance to name the requested device model.
    /// </summary>
    public enum PyxisTypes { Pyxis2, Pyxis3, PyxisLE }

}
