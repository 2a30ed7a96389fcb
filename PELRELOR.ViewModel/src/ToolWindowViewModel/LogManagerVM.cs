/*
 * Fills a log tree with the COM port log files in the configured log folder, sorting each into a
 * Today, Yesterday, This week or This month category node under Root. LoadLogs reads the top level
 * of the folder for *.log files and works out date boundaries from the local date and the current
 * culture's first day of the week. It empties each category before refilling it. GetCategoryNode
 * finds a category under Root or creates it with a localized header, so repeated loads reuse the
 * same nodes. Files last written before the start of the month are not listed.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using PELRELOR.ViewModel.Models;
using PELRELOR.Contracts;
using PELRELOR.ViewModel.Properties;
using System.Globalization;
using System.IO;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public class LogManagerVM : ToolWindowVM
    {
        private readonly AppConfiguration _config;

        public LogManagerRootNodeModel Root { get; }

        /// <summary>
        /// Resolves the configuration from the default CommunityToolkit Ioc container; if none is
        /// registered, the null reaches the other constructor and raises ArgumentNullException.
        /// </summary>
        public LogManagerVM()
            : this(Ioc.Default.GetService<AppConfiguration>()!)
        {
        }

        public LogManagerVM(AppConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Title = Resource.Vm_LogManagerTitle;
            Root = new LogManagerRootNodeModel(addDefaultCategories: true);
        }

        private void LoadLogs()
        {
            try
            {
                var logDir = _config.COMPortLogDir;
                // Creating the folder first lets a missing folder list nothing rather than throw;
                // the Exists check still falls back to an empty file list.
                Directory.CreateDirectory(logDir);

                var dirInfo = new DirectoryInfo(logDir);
                var files = dirInfo.Exists
                    ? dirInfo.GetFiles("*.log", SearchOption.TopDirectoryOnly)
                    : [];

                var today = DateTime.Today;
                var yesterday = today.AddDays(-1);
                var startOfWeek = GetStartOfWeek(today, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
                var startOfMonth = new DateTime(today.Year, today.Month, 1);

                var todayNode = GetCategoryNode(LogCategory.Today);
                var yesterdayNode = GetCategoryNode(LogCategory.Yesterday);
                var thisWeekNode = GetCategoryNode(LogCategory.ThisWeek);
                var thisMonthNode = GetCategoryNode(LogCategory.ThisMonth);

                todayNode.Clear();
                yesterdayNode.Clear();
                thisWeekNode.Clear();
                thisMonthNode.Clear();

                // Files are added newest first. The checks run from the narrowest window outward,
                // so each file lands in one category only: a file from yesterday goes to Yesterday
                // even when yesterday also falls in this week.
                foreach (var fi in files.OrderByDescending(f => f.LastWriteTime))
                {
                    var lastWrite = fi.LastWriteTime;

                    var node = new LogFileNodeModel(fi.FullName, fi.Name, fi.LastWriteTime, fi.Length);

                    if (lastWrite >= today)
                    {
                        todayNode.AddChildren(node);
                    }
                    else if (lastWrite >= yesterday)
                    {
                        yesterdayNode.AddChildren(node);
                    }
                    else if (lastWrite >= startOfWeek)
                    {
                        thisWeekNode.AddChildren(node);
                    }
                    else if (lastWrite >= startOfMonth)
                    {
                        thisMonthNode.AddChildren(node);
                    }
                }
            }
            catch
            {
            }
        }

        private static DateTime GetStartOfWeek(DateTime date, DayOfWeek startOfWeek)
        {
            // Counts days back to the week start; adding 7 keeps the value non-negative before the
            // modulo. Example: a Sunday (0) with weeks starting Monday (1) gives (7 + 0 - 1) % 7 =
            // 6, so the result is the Monday six days earlier; a Wednesday (3) gives 2.
            var diff = (7 + (int)date.DayOfWeek - (int)startOfWeek) % 7;
            return date.Date.AddDays(-diff);
        }

        private LogManagerCategoryNodeModel GetCategoryNode(LogCategory category)
        {
            var existing = Root.Children.OfType<LogManagerCategoryNodeModel>().FirstOrDefault(c => c.Category == category);
            if (existing != null)
                return existing;

            var header = category switch
            {
                LogCategory.Today => Resource.Conn_LogToday,
                LogCategory.Yesterday => Resource.Conn_LogYesterday,
                LogCategory.ThisWeek => Resource.Conn_LogThisWeek,
                LogCategory.ThisMonth => Resource.Conn_LogThisMonth,
                _ => category.ToString()
            };

            var node = new LogManagerCategoryNodeModel(category, header);

            Root.AddChildren(node);

            return node;
        }
    }
}
