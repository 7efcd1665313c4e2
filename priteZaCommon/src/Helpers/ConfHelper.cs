using System;
using System.Globalization;
using System.Xml.Linq;
using priteZaCommon.Vm.MySql;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Applies a server's element of conf.xml to its view-model. An attribute that is absent or
    /// malformed leaves its setting as it was and is logged.
    /// </summary>
    public static class ConfHelper
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Applies the settings of a MySQL server's element to its view-model and model, and makes
        /// the element the one where the view-model keeps its stopped state (the service replaces
        /// the whole document when a client saves the servers). RefreshInterval has a floor of 2
        /// seconds, as for the other server kinds.
        /// </summary>
        public static void SetMySqlServerVmFromXElement(MySqlServerVm vm, XElement element)
        {
            if (vm == null)
                throw new ArgumentNullException(nameof(vm));
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            vm.ServerElement = element;

            int value;
            if (TryReadInt(element, "RefreshInterval", out value))
            {
                if (value < 2)
                    value = 2;
                vm.RefreshIntervalSecs = value;
                vm.ServerModel.RefreshIntervalSecs = value;
            }
            if (TryReadInt(element, "QueryTimeoutSeconds", out value))
                vm.QueryTimeoutSeconds = value;
            if (TryReadInt(element, "RetryConnectionMinutes", out value))
                vm.RetryConnectionMinutes = value;
            if (TryReadInt(element, "BackgroundSamplingIntervalMinutes", out value))
                vm.BackgroundSamplingIntervalMinutes = value;

            bool flag;
            if (TryReadBool(element, "WriteToLog", out flag))
                vm.WriteToLog = flag;
            if (TryReadBool(element, "StoppedByUser", out flag))
                vm.IsStoppedByUser = flag;

            XAttribute group = element.Attribute("ServerGroup");
            if (group != null)
                vm.ServerGroupName = group.Value;

            XAttribute snooze = element.Attribute("AlertsSnoozeTime");
            if (snooze != null && vm.AlerterVm != null)
            {
                DateTime snoozeEnd;
                if (DateTime.TryParseExact(snooze.Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out snoozeEnd))
                    vm.AlerterVm.SnoozeEndDt = snoozeEnd;
                else
                    logger.Warn(vm.Name + ": AlertsSnoozeTime '" + snooze.Value + "' is not yyyyMMddHHmmss");
            }
        }

        private static bool TryReadInt(XElement element, string name, out int value)
        {
            value = 0;
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                logger.Warn(ServerName(element) + ": conf.xml has no " + name);
                return false;
            }
            if (!int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                logger.Warn(ServerName(element) + ": " + name + " '" + attribute.Value + "' is not a number");
                return false;
            }
            return true;
        }

        private static bool TryReadBool(XElement element, string name, out bool value)
        {
            value = false;
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                logger.Warn(ServerName(element) + ": conf.xml has no " + name);
                return false;
            }
            if (!bool.TryParse(attribute.Value.Trim(), out value))
            {
                logger.Warn(ServerName(element) + ": " + name + " '" + attribute.Value + "' is not true or false");
                return false;
            }
            return true;
        }

        private static string ServerName(XElement element)
        {
            return element.Attribute("Name")?.Value ?? "(unnamed server)";
        }
    }
}
