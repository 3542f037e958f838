/*
 * Runs SQL typed into the command box against the global or the per-user database context, chosen
 * by the globalDb check box. The query button shows the returned rows, the non-query button shows
 * the affected row count, and either one shows the exception text if it fails. Each click opens
 * its own context and disposes it before returning.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for DatabaseQuery.xaml
    /// </summary>
    public partial class DatabaseQuery : Window
    {
        public DatabaseQuery()
        {
            InitializeComponent();
        }

        private void Button_Query(object sender, RoutedEventArgs e)
        {
            var context = globalDb.IsChecked.Value ? Database.Instance.OpenGlobalContext() : Database.Instance.OpenUserContext();
            try
            {
                var rs = Database.Instance.Query(command.Text, context);
                var one = new StringBuilder();
                // first keeps a CRLF from being written before the first row, so CRLF separates
                // rows instead of ending each one.
                bool first = true;
                foreach (var row in rs)
                {
                    if (!first) one.Append("\r\n");
                    first = false;
                    for (var i = 0; i < row.Length; i++)
                    {
                        if (i != 0) one.Append(",\t");
                        one.Append("\"");
                        // Embedded quotes are doubled as in CSV, so a field He said "hi" is shown
                        // as "He said ""hi""".
                        one.Append(row[i].ToString().Replace("\"", "\"\""));
                        one.Append("\"");
                    }
                }
                this.output.Text = one.ToString();
            }
            catch(Exception exception)
            {
                this.output.Text = exception.ToString();
            }
            finally
            {
                // Disposed in finally, so the context is released whether the rows were shown or
                // the exception text was.
                context?.Dispose();
            }
        }

        private void Button_NonQuery(object sender, RoutedEventArgs e)
        {
            var context = globalDb.IsChecked.Value ? Database.Instance.OpenGlobalContext() : Database.Instance.OpenUserContext();
            try
            {
                using (var cmd = context.Connection.CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = this.command.Text;
                        // For an UPDATE that matches 3 rows, ExecuteNonQuery returns 3 and the
                        // output box shows 3.
                        var rowChangeCount = cmd.ExecuteNonQuery();
                        this.output.Text = rowChangeCount.ToString();
                    }
                    catch (Exception exception)
                    {
                        this.output.Text = exception.ToString();
                    }
                }
            }
            finally
            {
                context?.Dispose();
            }
        }

        private void Pragma_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("https://www.sqlite.org/pragma.html");
        }
    }
}
