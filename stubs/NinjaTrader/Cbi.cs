// Stand-in of the trading platform's account API (NinjaTrader.Cbi), which the platform that loads
// the add-on provides. It holds only the members the add-on uses. ApplyFill does the platform's
// part of a fill, so the add-on's handlers see the same events as on a live account.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum InstrumentType { Unknown, Future, Forex, Stock }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Unknown, Market }
    public enum OrderState { Unknown, Accepted, Working, Filled, Rejected }
    public enum TimeInForce { Day, Gtc }
    public enum MarketPosition { Flat, Long, Short }

    public class MasterInstrument
    {
        public InstrumentType InstrumentType { get; set; }
    }

    /// <summary>
    /// One object per instrument: the add-on compares instruments by reference.
    /// </summary>
    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }

        public Instrument(string fullName, InstrumentType instrumentType)
        {
            FullName = fullName;
            MasterInstrument = new MasterInstrument { InstrumentType = instrumentType };
        }
    }

    public class Connection
    {
    }

    public class Order
    {
        public OrderAction OrderAction { get; set; }
        public TimeInForce TimeInForce { get; set; }
    }

    public class Execution
    {
        public Instrument Instrument { get; set; }
        public Order Order { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// The account's signed position on the instrument after this fill.
        /// </summary>
        public int Position { get; set; }
        public bool IsEntry { get; set; }
        public bool IsExit { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
        public string ExecutionId { get; set; }
        public MarketPosition MarketPosition { get; set; }
    }

    public class Account
    {
        public static List<Account> All { get; } = new List<Account>();

        public string DisplayName { get; set; }
        public Connection Connection { get; set; } = new Connection();
        public List<Position> Positions { get; } = new List<Position>();
        public List<Execution> Executions { get; } = new List<Execution>();

        public event EventHandler<PositionEventArgs> PositionUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        public Account(string displayName)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// Fills an order of the account: records the execution, updates the position on the
        /// instrument, then raises ExecutionUpdate and PositionUpdate. A position that goes flat
        /// leaves Positions.
        /// </summary>
        public Execution ApplyFill(Instrument instrument, OrderAction action, int quantity, TimeInForce timeInForce)
        {
            Position position = Positions.Find(p => p.Instrument == instrument);
            if (position == null)
            {
                position = new Position { Instrument = instrument };
                Positions.Add(position);
            }
            int before = position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity;
            int after = before + (action == OrderAction.Buy || action == OrderAction.BuyToCover ? quantity : -quantity);
            bool reversed = Math.Sign(after) != Math.Sign(before);

            Execution execution = new Execution
            {
                Instrument = instrument,
                Order = new Order { OrderAction = action, TimeInForce = timeInForce },
                Quantity = quantity,
                Position = after,
                IsEntry = after != 0 && (reversed || Math.Abs(after) > Math.Abs(before)),
                IsExit = before != 0 && (reversed || Math.Abs(after) < Math.Abs(before))
            };
            Executions.Add(execution);
            position.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
            position.Quantity = Math.Abs(after);
            if (after == 0)
                Positions.Remove(position);

            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution, ExecutionId = Guid.NewGuid().ToString(), MarketPosition = position.MarketPosition });
            PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position, MarketPosition = position.MarketPosition, Quantity = position.Quantity });
            return execution;
        }
    }
}
