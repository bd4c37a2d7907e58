/*
 * Holds one chart series as two lists, dates and numeric values; both start empty, so callers can
 * add points at once.
 */
using System;
using System.Collections.Generic;

namespace AlarmCenter.Services.LDW
{
    public class ChartCollection
    {
        private List<DateTime> _dates;

        private List<double> _values;

        public ChartCollection()
        {
            Dates = new List<DateTime>();
            Values = new List<double>();
        }

        public List<DateTime> Dates
        {
            get { return _dates; }
            set
            {
                // Keeps the caller's list itself, not a copy, so later edits show here.
                _dates = value;
            }
        }

        public List<double> Values
        {
            get { return _values; }
            set { _values = value; }
        }
    }
}
