/*
 * Wraps a log4net logger and thins out repeated messages: each message text has its own call
 * counter, and a call is forwarded only when that counter modulo logModValue is zero. Every Debug,
 * Info and Error method, plain or formatted, runs the shared counter first.
 */
using log4net;
using System;
using System.Collections.Generic;

namespace TorneTor.Utils
{
    class CompactLogger
    {
        
        private ILog logger;
        /// <summary>
        /// Keyed by the raw message or format string, not the formatted text, so calls with one
        /// format but different arguments share a counter.
        /// </summary>
        private Dictionary<String, int> message2Counter;
        private int logModValue;

        public CompactLogger(ILog logger, int logModValue)
        {
            this.logger = logger;
            this.logModValue = logModValue;

            message2Counter = new Dictionary<string, int>();
        }

        int countMessage(String format)
        {
            int currCounter = -1;
            if (message2Counter.ContainsKey(format))
            {
                currCounter = message2Counter[format];
                // A stored positive multiple of logModValue is set to -1 so the increment below
                // brings it back to 0.
                if (currCounter > 0 && currCounter % logModValue == 0)
                {
                    currCounter = -1;
                }
            }

            // A first call stores 0 and returns 0, so a message's first occurrence is always
            // logged; with logModValue 3 the next two calls store 1 and 2 and are dropped.
            message2Counter[format] = ++currCounter;

            return currCounter % logModValue;
        }

        #region Logging facilities

        public void Debug(String logMessage)
        {
            if (countMessage(logMessage) == 0)
            {
                logger.Debug(logMessage);
            }
        }


        public void DebugFormat(string format, params object[] args)
        {
            if (countMessage(format) == 0)
            {
                logger.DebugFormat(format, args);
            }
        }

        public void Info(String logMessage)
        {
            if (countMessage(logMessage) == 0)
            {
                logger.Info(logMessage);
            }
        }


        public void InfoFormat(string format, params object[] args)
        {
            if (countMessage(format) == 0)
            {
                logger.InfoFormat(format, args);
            }
        }

        public void Error(String logMessage)
        {
            if (countMessage(logMessage) == 0)
            {
                logger.Error(logMessage);
            }
        }


        public void ErrorFormat(string format, params object[] args)
        {
            if (countMessage(format) == 0)
            {
                logger.ErrorFormat(format, args);
            }
        }

        #endregion

    }
}
