// Stand-in for the LE rotator's USB device API (Rotators, Rotator): a plain simulation, not the
// device. The attached rotators are the serial numbers listed, comma-separated, in the
// environment variable PYXISLE_SERIALS (none set: none attached). Each simulated rotator turns
// toward its target at a steady rate on a background timer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PyxisInterface.PyxisDevices.PyxisLE
{
    public class Rotators
    {
        private static readonly Dictionary<string, Rotator> attached = new Dictionary<string, Rotator>();

        public List<Rotator> RotatorList
        {
            get
            {
                var list = new List<Rotator>();
                string serials = Environment.GetEnvironmentVariable("PYXISLE_SERIALS") ?? "";
                lock (attached)
                    foreach (string serial in serials.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                    {
                        Rotator rotator;
                        if (!attached.TryGetValue(serial, out rotator))
                            attached[serial] = rotator = new Rotator(serial);
                        list.Add(rotator);
                    }
                return list;
            }
        }
    }

    public class Rotator
    {
        private const double DegreesPerTick = 1.5;
        private readonly Timer motion;
        private readonly object stateLock = new object();
        private double position;
        private double target;

        internal Rotator(string serialNumber)
        {
            SerialNumber = serialNumber;
            motion = new Timer(Step, null, 20, 20);
        }

        public string SerialNumber { get; private set; }
        public float StepSize { get { return 0.1f; } }
        public bool Reverse { get; set; }
        public bool IsSleeping { get; private set; }
        public bool IsHoming { get; private set; }

        public double Position { get { lock (stateLock) return position; } }
        public double TargetPosition { get { lock (stateLock) return target; } }
        public bool IsMoving { get { lock (stateLock) return position != target; } }

        public void MoveTo(double newTarget)
        {
            lock (stateLock)
            {
                if (IsSleeping)
                    throw new InvalidOperationException("The rotator is asleep.");
                target = newTarget;
            }
        }

        public void Home()
        {
            MoveTo(0);
            IsHoming = true;
        }

        public void Halt()
        {
            lock (stateLock)
            {
                target = position;
                IsHoming = false;
            }
        }

        public void Sleep()
        {
            Halt();
            IsSleeping = true;
        }

        public void Wake()
        {
            IsSleeping = false;
        }

        private void Step(object state)
        {
            lock (stateLock)
            {
                double remaining = target - position;
                position = Math.Abs(remaining) <= DegreesPerTick ? target : position + Math.Sign(remaining) * DegreesPerTick;
                if (position == target)
                    IsHoming = false;
            }
        }
    }
}
