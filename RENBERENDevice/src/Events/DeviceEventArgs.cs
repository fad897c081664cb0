/*
 * Wraps a device event as three integer codes and a string dictionary, all set once in the
 * constructor and read through get-only properties.
 */
using System;
using System.Collections.Generic;

namespace RENBEREN.Device.Events
{
    public class DeviceEventArgs : EventArgs
    {
        private int _eventType;
        private int _eventSource;
        private int _dataType;
        private Dictionary<String, String> _data;

        public DeviceEventArgs (int eventType, int eventSource, int dataType, Dictionary< String, String> data)
        {
            this._eventType = eventType;
            this._eventSource = eventSource;
            this._dataType = dataType;
            // Stores the caller's dictionary itself, not a copy, so later changes made by either
            // side show through Data; a null argument is kept as null.
            this._data = data;
        }

        public  Dictionary<String, String> Data
        {
            get
            {
                return _data;
            }
        }

        public int EventType
        {
            get
            {
                return _eventType;
            }
        }

        public int DataType
        {
            get
            {
                return _dataType;
            }
        }

        public int EventSource
        {
            get
            {
                return _eventSource;
            }
        }
    }
}
