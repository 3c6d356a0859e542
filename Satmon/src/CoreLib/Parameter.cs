using System;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// A value that pages can show: the last sample, an event for new samples and one for changed
    /// history.
    /// </summary>
    public interface IParameter
    {
        object Value { get; }

        event UpdateEventHandler Update;

        event HistoryUpdateEventHandler HistoryUpdate;

        object GetAttribute(string name);

        HistoryResponse GetHistory(TimePeriod period);
    }

    /// <summary>
    /// A parameter of a data source that holds the last sample it was given.
    /// </summary>
    public class Parameter : IParameter
    {
        protected UpdateEventHandler mUpdate;
        protected HistoryUpdateEventHandler mHistoryUpdate;

        public Parameter(string name, Sample initial)
        {
            Name = name;
            CurrentSample = initial;
        }

        public IDataSource DataSource { get; set; }

        public string Name { get; protected set; }

        public Sample CurrentSample { get; protected set; }

        public virtual object Value => CurrentSample?.Value;

        /// <summary>
        /// Stores the sample and tells the Update handlers. A null sample signals a broken link.
        /// </summary>
        public virtual void UpdateSample(Sample s)
        {
            CurrentSample = s;
            mUpdate?.Invoke(this, new ParamUpdateEventArgs(s));
        }

        public virtual event UpdateEventHandler Update
        {
            add { mUpdate += value; }
            remove { mUpdate -= value; }
        }

        public virtual event HistoryUpdateEventHandler HistoryUpdate
        {
            add { mHistoryUpdate += value; }
            remove { mHistoryUpdate -= value; }
        }

        public virtual object GetAttribute(string name)
        {
            return null;
        }

        /// <summary>
        /// A plain parameter keeps no history, so the answer has no blocks.
        /// </summary>
        public virtual HistoryResponse GetHistory(TimePeriod period)
        {
            return new HistoryResponse(new ParamHistoryBlock[0]);
        }
    }

    /// <summary>
    /// Address of a parameter that the kernel itself provides (paths such as "sys#...").
    /// </summary>
    public class ParamUri
    {
        public ParamUri(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// The parameter database of a data source.
    /// </summary>
    public interface IParameterDatabase
    {
    }
}
