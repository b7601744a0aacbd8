/*
 * Maps named registers onto bit fields of a byte buffer and checks each against a production rule.
 * A register gathers its value from one or more BitPositions and can write it back; SingleREG,
 * ListREG and RangeREG judge it in rule against one value, a set of values or an inclusive range.
 * PROM owns the buffer and a name-keyed register dictionary: Memory2RegValue loads bytes into
 * every register, GetMem rebuilds bytes from all registers, and the ErrorWarning property reports
 * registers that break their rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PRONTO82
{
    /// <summary>
    /// Decides whether an out-of-rule register is reported as an error or a warning; each register
    /// starts at Error.
    /// </summary>
    enum RuleLevel
    {
        Error = 0,
        Warning
    }

    /// <summary>
    /// One piece of a register: (Memory[Address] &amp; BitAndMask) &gt;&gt; BitRightShift, placed
    /// at BitLeftShift in the register value. For example mask 0xF0, right shift 4 and left shift 0
    /// put the high nibble of that byte into register bits 0-3; a second position with left shift 4
    /// would fill bits 4-7.
    /// </summary>
    class BitPosition
    {
        public byte Address { get; private set; }
        public byte BitAndMask { get; private set; }
        public uint BitRightShift { get; private set; }
        public uint BitLeftShift { get; private set; }

        public BitPosition(byte Address, byte BitAndMask, uint BitRightShift, uint BitLeftShift)
        {
            this.Address = Address;
            this.BitAndMask = BitAndMask;
            this.BitRightShift = BitRightShift;
            this.BitLeftShift = BitLeftShift;
        }
    }

    internal abstract class REG
    {
        public uint NumBits {get; private set;}
        private BitPosition[] BitPositions;
        private uint _regValue;
        /// <summary>
        /// Staged value; SingleREG also treats it as the value the register must hold to be in
        /// rule.
        /// </summary>
        protected uint _nextValue;

        /// <summary>
        /// Allows values below 2^NumBits and throws otherwise: with NumBits 3, 7 passes and 8
        /// throws. A width of zero throws for every value.
        /// </summary>
        internal void BitWidthCheck(uint value)
        {
            if(NumBits == 0)
            {
                throw new Exception("BitWidth is set as zero.");
            }

            if (NumBits == 1)
            {
                if (value > 1)
                {
                    throw new Exception("Value exceeds register bit width");
                }
            }
            else
            {
                if(value >= Math.Pow(2, NumBits))
                {
                    throw new Exception("Value exceeds register bit width");
                }
            }
        }

        public uint Value 
        { 
            get
            {
                return _regValue;
            }
            // Only this setter and SetNextValue check the width; ApplyNextValue2CurrentValue
            // copies the staged value, which SetNextValue has already checked.
            set 
            { 
                this.BitWidthCheck(value);
                _regValue = value;
            } 
        }
        public void SetNextValue(uint Value)
        {
            this.BitWidthCheck(Value);
            _nextValue = Value;
        }

        /// <summary>
        /// Stages the value like SetNextValue and records the mode name that OperationMode reports.
        /// </summary>
        public void SetNextValueMode(uint Value, string Mode)
        {
            this.SetNextValue(Value);
            OperationMode = Mode;
        }

        /// <summary>
        /// The last mode name given to SetNextValueMode, empty until one is.
        /// </summary>
        public string OperationMode { get; private set; } = "";

        public void ApplyNextValue2CurrentValue()
        {
            _regValue = _nextValue;
        }

        public abstract bool IsOutOfRule();

        public REG(BitPosition[] BitPositions, uint NumBits)
        {
            this.BitPositions = BitPositions;
            this.NumBits = NumBits;
            this.RuleLevel = RuleLevel.Error;
        }


        public bool Memory2RegValue(byte[] Memory)
        {
            uint Value = 0;
            foreach(BitPosition Pos in BitPositions)
            {
                if(Memory.Length <= Pos.Address)
                {
                    // Returns before assigning, so Value keeps its old value when any position
                    // lies past the buffer.
                    return false;
                }
                // Pieces are summed, which equals OR-ing them as long as the shifted pieces do not
                // overlap.
                Value += (uint)(((Memory[Pos.Address] & Pos.BitAndMask) >> (int)(Pos.BitRightShift)) << (int)(Pos.BitLeftShift));
            }

            // The setter checks the width, so a sum too wide for NumBits throws here.
            this.Value = Value;
            return true;
        }
 
        public bool RegValue2Memory(ref byte[] Memory)
        {
            foreach(BitPosition Pos in BitPositions)
            {
                if(Memory.Length <= Pos.Address)
                {
                    // Positions before the failing one have already been written.
                    return false;
                }

                // Reverses the read: register bits at BitLeftShift are shifted down, moved to
                // BitRightShift and masked. With mask 0xF0, right shift 4, left shift 0 and value
                // 0xA, this gives 0xA0.
                byte value = (byte)(((_regValue >> (int)(Pos.BitLeftShift)) << (int)(Pos.BitRightShift)) & Pos.BitAndMask);
                int Mask = ~Pos.BitAndMask;
                Memory[Pos.Address] = (byte)(Memory[Pos.Address] & BitConverter.GetBytes(Mask)[3]);
                Memory[Pos.Address] += value;
            }

            return true;
        }

        public RuleLevel RuleLevel { get; set; } 
    }


    internal class SingleREG : REG
    {
        /// <summary>
        /// The production value becomes the staged value that IsOutOfRule compares with; Value
        /// starts at 0, so a fresh register with a nonzero production value is out of rule until
        /// set.
        /// </summary>
        public SingleREG(BitPosition[] BitPositions, uint NumBits, uint RuleValue) : base(BitPositions, NumBits)
        {
            this.SetNextValue(RuleValue);
        }

        public override bool IsOutOfRule()
        {
            return this.Value != this._nextValue;
        }


    }

    internal class ListREG : REG
    { 
        private List<uint> RuleValue = new List<uint>();

        public ListREG(BitPosition[] BitPositions, uint NumBits, uint[] RuleValue) : base(BitPositions, NumBits)
        {
            this.RuleValue.Clear();
            this.RuleValue.AddRange(RuleValue);

            // Stages the smallest allowed value; an empty array makes Min throw, so the register
            // cannot be built without rule values.
            this.SetNextValue(RuleValue.Min());
        }

        /// <summary>
        /// Replaces the allowed set without changing the staged value.
        /// </summary>
        public void SetRuleValue(uint[] ValueList)
        {
            RuleValue.Clear();
            RuleValue.AddRange(ValueList);
        }

        /// <summary>
        /// In rule when the current Value appears anywhere in the list; duplicates make no
        /// difference.
        /// </summary>
        public override bool IsOutOfRule()
        {
            if (RuleValue.Contains(this.Value))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

    internal class RangeREG : REG
    {
        private uint MaxRuleValue = uint.MaxValue;
        private uint MinRuleValue;

        /// <summary>
        /// Stages the minimum as the next value.
        /// </summary>
        public RangeREG(BitPosition[] BitPositions, uint NumBits, uint MaxRuleValue, uint MinRuleValue) : base(BitPositions, NumBits)
        {
            this.MaxRuleValue = MaxRuleValue;
            this.MinRuleValue = MinRuleValue;
            this.SetNextValue(MinRuleValue);
        }

        public void SetRuleValue(uint MaxRuleValue, uint MinRuleValue)
        {
            this.MaxRuleValue = MaxRuleValue;
            this.MinRuleValue = MinRuleValue;
        }
        
        /// <summary>
        /// Both limits are inclusive: with Max 10 and Min 2, 2 and 10 are in rule, 1 and 11 are
        /// not. If Min is above Max, every value is out of rule.
        /// </summary>
        public override bool IsOutOfRule()
        {
            if ((MaxRuleValue < this.Value) || (MinRuleValue > this.Value))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The buffer size is fixed at construction; every register added must fit inside it.
    /// </summary>
    class PROM
    {
        byte[] Memory;
        public Dictionary<string, REG> REGs = new Dictionary<string, REG>();

        public PROM(uint MemoryByteSize)
        {
            REGs.Clear();
            Memory = new byte[MemoryByteSize];
        }

        /// <summary>
        /// In each AddReg overload, a name already in REGs makes Dictionary.Add throw, and an
        /// address past the buffer returns false and adds nothing.
        /// </summary>
        public bool AddReg(string Name, BitPosition BitPosition, uint NumBits, uint ValueInProduction)
        {
            if(Memory.Length > BitPosition.Address)
            {
                REGs.Add(Name, new SingleREG(new BitPosition[] { BitPosition }, NumBits, ValueInProduction));
                return true;
            }
            return false;
        }

        private bool InMemory(BitPosition[] BitPositions)
        {
            return BitPositions.All(Pos => Pos.Address < Memory.Length);
        }

        /// <summary>
        /// A register with no production rule: every value that fits its width is in rule.
        /// </summary>
        public bool AddReg(string Name, BitPosition BitPosition, uint NumBits)
        {
            return AddReg(Name, new BitPosition[] { BitPosition }, NumBits, uint.MaxValue, 0);
        }

        public bool AddReg(string Name, BitPosition[] BitPositions, uint NumBits, uint ValueInProduction)
        {
            if (!InMemory(BitPositions))
            {
                return false;
            }

            REGs.Add(Name, new SingleREG(BitPositions, NumBits, ValueInProduction));
            return true;
        }

        public bool AddReg(string Name, BitPosition BitPosition, uint NumBits, uint[] ValueInProduction)
        {
            if (Memory.Length > BitPosition.Address)
            {
                REGs.Add(Name, new ListREG(new BitPosition[] { BitPosition }, NumBits, ValueInProduction));
                return true;
            }
            return false;
        }

        public bool AddReg(string Name, BitPosition BitPosition, uint NumBits, uint MaxValueInProduction, uint MinValueInProduction)
        {
            if (Memory.Length > BitPosition.Address)
            {
                REGs.Add(Name, new RangeREG(new BitPosition[] { BitPosition }, NumBits, MaxValueInProduction, MinValueInProduction));
                return true;
            }
            return false;
        }

        public bool AddReg(string Name, BitPosition[] BitPositions, uint NumBits, uint MaxValueInProduction, uint MinValueInProduction)
        {
            if (!InMemory(BitPositions))
            {
                return false;
            }

            REGs.Add(Name, new RangeREG(BitPositions, NumBits, MaxValueInProduction, MinValueInProduction));
            return true;
        }

        /// <summary>
        /// Builds a new ErrorWarning on each read, so it reflects the current register values.
        /// Out-of-rule registers with RuleLevel Error become errors and all others warnings, each
        /// naming the register and its current value.
        /// </summary>
        public ErrorWarning ErrorWarning
        {
            get
            {
                ErrorWarning ErrorWarning = new ErrorWarning();
                foreach(var Reg in REGs)
                {
                    if(Reg.Value.IsOutOfRule())
                    {
                        if (Reg.Value.RuleLevel == RuleLevel.Error)
                        {
                            ErrorWarning.AddErrorMessage(string.Format("Error: Register {0} is set as {1}", Reg.Key, Reg.Value.Value));
                        }
                        else
                        {
                            ErrorWarning.AddWarningMessage(string.Format("Warning: Register {0} is set as {1}", Reg.Key, Reg.Value.Value));
                        }
                    }
                }

                return ErrorWarning;
            }
        }

        /// <summary>
        /// A source longer than the buffer makes CopyTo throw and the method return false; a
        /// shorter one leaves the tail as it was, so 8 bytes into a 16-byte buffer keep bytes 8-15.
        /// A width error from one register also returns false, with earlier registers already
        /// loaded.
        /// </summary>
        public bool Memory2RegValue(byte[] Memory)
        {
            try
            {
                Memory.CopyTo(this.Memory, 0);
                foreach (var Reg in REGs)
                {
                    Reg.Value.Memory2RegValue(this.Memory);
                    // Staging the loaded value makes each SingleREG take what was loaded as its
                    // rule value, so it reports in rule until Value changes.
                    Reg.Value.SetNextValue(Reg.Value.Value);
                }
                return true;
            }
            catch { return false; }
        }

        public byte[] GetMem()
        {
            // Zeroing first means bytes no register covers come out as 0 and each register writes
            // onto cleared bits; it also overwrites whatever Memory2RegValue loaded.
            Array.Clear(Memory, 0, Memory.Length);

            foreach(var Reg in REGs)
            {
                Reg.Value.RegValue2Memory(ref Memory);
            }

            // Returns a copy so callers cannot change the internal buffer.
            return (byte[])Memory.Clone();
        }

        /// <summary>
        /// Calls to this method are kept only in builds that define DEBUG; it rebuilds the buffer
        /// through GetMem.
        /// </summary>
        [Conditional("DEBUG")]
        public void debugMem()
        {
            byte[] mem = GetMem();
            for(int i = 0; i < Memory.Length; ++i)
            {
                System.Text.StringBuilder Message = new StringBuilder();
                Message.AppendFormat("0x{0:X02}: {1:X02}", i, Memory[i]);
            }
        }

        /// <summary>
        /// Like debugMem, kept only in DEBUG builds; it formats each register name with its current
        /// value.
        /// </summary>
        [Conditional("DEBUG")]
        public void debugReg()
        {
            foreach(var Reg in REGs)
            {
                System.Text.StringBuilder Message = new StringBuilder();
                Message.AppendFormat("{0}: {1}", Reg.Key, Reg.Value.Value);
            }
        }
    }
}
