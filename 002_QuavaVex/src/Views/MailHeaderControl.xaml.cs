/*
 * Builds a message header view as a FlowDocument that holds one of two tables: an expanded table
 * with a labelled row per header field, or a one-row collapsed table with subject, date and
 * sender. The constructor creates every row, cell and table once. PopulateHeaderTables refills the
 * changeable cells from the IReadMailInfo DataContext and adds or removes the optional rows, while
 * RefreshMailHeader swaps which table the document shows to match the toggle button. Each address
 * becomes a hyperlink routing SendMailCommand, with its own context menu, and Copy is intercepted
 * so the collapsed view copies labelled text.
 */
using QuavaVex.Converters;
using QuavaVex.Ext;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;

namespace QuavaVex.Views
{

    public partial class MailHeaderControl : UserControl, IView
    {
        /// <summary>
        /// Shared by all instances; failures while copying or while building header content are
        /// logged here rather than thrown.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("MailHeaderControl.xaml.cs");

        private Table expandedTable;
        private TableRowGroup expandedRowGroup;
        private Table collapsedTable;
        private TableRowGroup collapsedRowGroup;
        private TableRow collapsedRow;
        private EmailDataConverter converter;

        // Expanded rows
        private TableRow subjectRow = new TableRow();
        private TableRow dateRow = new TableRow();
        private TableRow fromRow = new TableRow();
        private TableRow toRow = new TableRow();
        private TableRow replyToRow = new TableRow();
        private TableRow ccRow = new TableRow();
        private TableRow bccRow = new TableRow();
        private TableRow fullHeaderRow = new TableRow();
        /// <summary>
        /// Its Command is replaced on every populate; the surrounding text is fixed in the
        /// constructor.
        /// </summary>
        private Hyperlink fullHeaderLink;

        // table cells whose values are changed
        private TableCell subjectCell;
        /// <summary>
        /// Value cells whose Blocks are cleared and refilled on each populate; the bold label cells
        /// beside them never change.
        /// </summary>
        private TableCell dateCell;
        private TableCell fromCell;
        private TableCell toCell;
        private TableCell replyToCell;
        private TableCell ccCell;
        private TableCell bccCell;

        /// <summary>
        /// Hosts for the collapsed row; they never wrap and trim overflow with an ellipsis, so each
        /// part stays on one line.
        /// </summary>
        private TextBlock collapsedSubject;
        private TextBlock collapsedDate;
        private TextBlock collapsedFrom;
        /// <summary>
        /// Placed between address hyperlinks, but not after the entry at the last index.
        /// </summary>
        private readonly string AddressSeparator = ", ";

        /// <summary>
        /// Evaluated on every access, so it is null whenever the DataContext is not an
        /// IReadMailInfo; populate and refresh then do nothing.
        /// </summary>
        private IReadMailInfo Model => DataContext as IReadMailInfo;

        public MailHeaderControl()
        {
            // Assigned before InitializeComponent because the markup's CommandBinding reads this
            // static property through x:Static while loading; being static, each new control
            // replaces it for all hyperlinks built afterwards.
            SendMailCommand = new RoutedCommand();
            InitializeComponent();
            // Only available after InitializeComponent, since the converter is declared in the
            // markup's resources.
            converter = Resources["emailDataConverter"] as EmailDataConverter;
            expandedTable = new Table { TextAlignment = TextAlignment.Left, FontSize = 12, CellSpacing = 5 };
            expandedTable.Columns.Add(new TableColumn { Width = new GridLength(100, GridUnitType.Pixel) });
            expandedTable.Columns.Add(new TableColumn());

            // Every row gets its bold label cell first and its value cell second, so values always
            // sit at Cells[1].
            subjectRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderSubjectField)))
            {
                FontWeight = FontWeights.Bold
            });
            dateRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderDateField)))
            {
                FontWeight = FontWeights.Bold
            });
            fromRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderFromField)))
            {
                FontWeight = FontWeights.Bold
            });

            subjectCell = new TableCell();
            subjectRow.Cells.Add(subjectCell);
            dateCell = new TableCell();
            dateRow.Cells.Add(dateCell);
            fromCell = new TableCell();
            fromRow.Cells.Add(fromCell);
            // Gives assistive technology the field label as the name of a cell whose content is
            // only addresses.
            AutomationProperties.SetName(fromCell, Properties.Resources.MailHeaderFromField);

            // Renders as label text, an opening parenthesis, the hyperlink and a closing
            // parenthesis, in one italic cell spanning both columns.
            var fullHeaderParagraph = new Paragraph(new Run($"{Properties.Resources.MailHeaderFullHeaderField} ("));
            fullHeaderLink = new Hyperlink(new Run(Properties.Resources.MailHeaderDetailsLabel));
            fullHeaderParagraph.Inlines.Add(fullHeaderLink);
            fullHeaderParagraph.Inlines.Add(new Run(")"));
            fullHeaderRow.Cells.Add(new TableCell(fullHeaderParagraph)
            { FontStyle = FontStyles.Italic, ColumnSpan = 2 });

            // Starts with subject, date, from and to; reply-to, cc, bcc and the full-header row
            // are only added by PopulateHeaderTables.
            expandedRowGroup = new TableRowGroup();
            expandedRowGroup.Rows.Add(subjectRow);
            expandedRowGroup.Rows.Add(dateRow);
            expandedRowGroup.Rows.Add(fromRow);
            expandedRowGroup.Rows.Add(toRow);
            expandedTable.RowGroups.Add(expandedRowGroup);

            toRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderToField)))
            {
                FontWeight = FontWeights.Bold
            });
            toCell = new TableCell();
            toRow.Cells.Add(toCell);
            AutomationProperties.SetName(toCell, Properties.Resources.MailHeaderToField);

            replyToRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderReplyToField)))
            {
                FontWeight = FontWeights.Bold
            });
            replyToCell = new TableCell();
            replyToRow.Cells.Add(replyToCell);
            AutomationProperties.SetName(replyToCell, Properties.Resources.MailHeaderReplyToField);

            ccRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderCcField)))
            {
                FontWeight = FontWeights.Bold
            });
            ccCell = new TableCell();
            ccRow.Cells.Add(ccCell);
            AutomationProperties.SetName(ccCell, Properties.Resources.MailHeaderCcField);

            bccRow.Cells.Add(new TableCell(new Paragraph(new Run(Properties.Resources.MailHeaderBccField)))
            {
                FontWeight = FontWeights.Bold
            });
            bccCell = new TableCell();
            bccRow.Cells.Add(bccCell);
            AutomationProperties.SetName(bccCell, Properties.Resources.MailHeaderBccField);


            // Columns hold subject, date and from in that order; the copy handler depends on that
            // order through collapsedRow.Cells[0], [1] and [2].
            collapsedTable = new Table { TextAlignment = TextAlignment.Left, FontSize = 12, CellSpacing = 2 };
            collapsedTable.Columns.Add(new TableColumn { Width = GridLength.Auto });
            collapsedTable.Columns.Add(new TableColumn());
            collapsedTable.Columns.Add(new TableColumn());
            collapsedRowGroup = new TableRowGroup();
            collapsedTable.RowGroups.Add(collapsedRowGroup);

            var subjectParagraph = new Paragraph { FontWeight = FontWeights.Bold };
            collapsedSubject = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            subjectParagraph.Inlines.Add(collapsedSubject);
            var dateParagraph = new Paragraph();
            collapsedDate = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            dateParagraph.Inlines.Add(collapsedDate);
            var fromParagraph = new Paragraph();
            collapsedFrom = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            fromParagraph.Inlines.Add(collapsedFrom);
            collapsedRow = new TableRow();
            collapsedRow.Cells.Add(new TableCell(subjectParagraph));
            collapsedRow.Cells.Add(new TableCell(dateParagraph));
            collapsedRow.Cells.Add(new TableCell(fromParagraph));
            collapsedRowGroup.Rows.Add(collapsedRow);

            mailHeaderDocument.Blocks.Add(expandedTable);

            // OnCopy only marks the command handled; the clipboard work happens in the preview
            // handlers, so the viewer's built-in copy never runs here.
            var copyCommandBinding = new CommandBinding(ApplicationCommands.Copy, OnCopy);
            copyCommandBinding.PreviewCanExecute += copyCommandBinding_PreviewCanExecute;
            copyCommandBinding.PreviewExecuted += copyCommandBinding_PreviewExecuted;
            this.CommandBindings.Add(copyCommandBinding);

            // The order matters: the toggle is reset first so RefreshMailHeader puts the expanded
            // table into the document, then the tables are filled from the new model.
            DataContextChanged += (sender, e) =>
                {
                    toggleCollapse.IsChecked = false;
                    RefreshMailHeader();
                    PopulateHeaderTables();
                };
            Loaded += MailHeaderControl_Loaded;
            Loaded += (sender, ev) =>
                {
                    copyCommandBinding.PreviewCanExecute -= copyCommandBinding_PreviewCanExecute;
                    copyCommandBinding.PreviewCanExecute += copyCommandBinding_PreviewCanExecute;
                    copyCommandBinding.PreviewExecuted -= copyCommandBinding_PreviewExecuted;
                    copyCommandBinding.PreviewExecuted += copyCommandBinding_PreviewExecuted;
                    RefreshMailHeader();
                };
            // Detaches the preview copy handlers and empties the document; the tables and rows
            // stay in their fields.
            Unloaded += (sender, ev) =>
                {
                    copyCommandBinding.PreviewCanExecute -= copyCommandBinding_PreviewCanExecute;
                    copyCommandBinding.PreviewExecuted -= copyCommandBinding_PreviewExecuted;
                    mailHeaderDocument.Blocks.Clear();
                };
        }

        // Hook this command to handle copying ourselves instead of using Flowdocument default, because we have a collapsed state that we want to handle differently
        private void OnCopy(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void copyCommandBinding_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Cleared first, so when nothing is set below, or an exception occurs, the
                // clipboard ends up empty rather than holding older content.
                Clipboard.Clear();
                if (toggleCollapse.IsChecked == true)
                {
                    // We're copying the collapsed header. Add a newline before it if there's selected text.
                    // If they're copying the from email, append the from address at the end for more usability.
                    // If they're coping subject or date, add tabs at beginning if there's other stuff to already on the clipboard.

                    // We're starting out with an offset of two spaces for some reason
                    var copyText = new StringBuilder((documentViewer.Selection.Text ?? string.Empty).TrimStart(new char[0]));
                    // The from part counts as selected when the selection reaches the end of the
                    // third cell; it uses the first sender's Email, or an empty string when there
                    // is no model or sender.
                    if (documentViewer.Selection.Contains(collapsedRow.Cells[2].ContentEnd))
                    {
                        copyText.Insert(0, Environment.NewLine);
                        copyText.Insert(0, Model?.from?.FirstOrDefault()?.Email ?? string.Empty);
                        copyText.Insert(0, " ");
                        copyText.Insert(0, Properties.Resources.MailHeaderFromField);
                    }
                    // Date and subject count as selected when the selection covers the start of
                    // their cell. A tab joins them to text already built; when nothing is built
                    // yet, a newline follows them instead.
                    if (documentViewer.Selection.Contains(collapsedRow.Cells[1].ContentStart))
                    {
                        if (copyText.Length > 0)
                        {
                            copyText.Insert(0, "\t");
                        }
                        else
                        {
                            copyText.Insert(0, Environment.NewLine);
                        }
                        copyText.Insert(0, Model.ReceivedTimeStamp());
                        copyText.Insert(0, " ");
                        copyText.Insert(0, Properties.Resources.MailHeaderDateField);
                    }
                    if (documentViewer.Selection.Contains(collapsedRow.Cells[0].ContentStart))
                    {
                        if (copyText.Length > 0)
                        {
                            copyText.Insert(0, "\t");
                        }
                        else
                        {
                            copyText.Insert(0, Environment.NewLine);
                        }
                        copyText.Insert(0, Model.DisplaySubject);
                        copyText.Insert(0, " ");
                        copyText.Insert(0, Properties.Resources.MailHeaderSubjectField);
                    }
                    // Nothing is placed when no cell matched and the trimmed selection was empty.
                    if (copyText.Length > 0)
                    {
                        Clipboard.SetDataObject(copyText.ToString());
                    }
                }
                else
                {
                    Clipboard.SetDataObject(documentViewer.Selection.Text);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the clipboard itself, is logged and the copy is
                // dropped.
                logger.Error(ex, "Failed to copy mail header to clipboard.");
            }
        }

        private void copyCommandBinding_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is offered only while text is selected; marking the event handled keeps other
            // bindings from deciding.
            e.CanExecute = !string.IsNullOrEmpty(documentViewer.Selection.Text);
            e.Handled = true;
        }

        public static RoutedCommand SendMailCommand { get; set; }

        private void MailHeaderControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Refills the tables from the current model without changing which table the document
            // shows.
            PopulateHeaderTables();
        }

        /// <summary>
        /// Runs the factory inside a try, so one malformed field loses only its own content: an
        /// exception or a null result yields an empty Paragraph, and the caller always has a block
        /// to add.
        /// </summary>
        private Block ValidateAdd(Func<Block> MakeBlock)
        {
            Block block = null;
            try
            {
                block = MakeBlock();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure creating the System.Windows.Documents.Block");
            }
            return block ?? new Paragraph();
        }

        /// <summary>
        /// Inline counterpart of the Block overload; an exception or null yields an empty Run, for
        /// example when a sender list has no usable address and FirstInline is null.
        /// </summary>
        private Inline ValidateAdd(Func<Inline> MakeInline)
        {
            Inline inline = null;
            try
            {
                inline = MakeInline();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure creating the System.Windows.Documents.Block");
            }
            return inline ?? new Run();
        }

        /// <summary>
        /// A null row counts as neither contained nor missing, so AddIfNeeded and RemoveIfNeeded
        /// both leave the rows alone for it.
        /// </summary>
        private bool RowsContains(TableRowCollection rows, TableRow item)
        {
            return item != null && rows.Contains(item);
        }

        private bool RowsDoesNotContain(TableRowCollection rows, TableRow item)
        {
            return item != null && !rows.Contains(item);
        }

        private void AddIfNeeded(TableRowCollection rows, TableRow item)
        {
            if (RowsDoesNotContain(rows, item))
            {
                rows.Add(item);
            }
        }

        private void RemoveIfNeeded(TableRowCollection rows, TableRow item)
        {
            if (RowsContains(rows, item))
            {
                rows.Remove(item);
            }
        }

        /// <summary>
        /// Optional rows are removed and re-appended in processing order, so after a run the group
        /// reads subject, date, from, reply-to, to, cc, bcc and full header, each optional row
        /// present only when it has data.
        /// </summary>
        private void PopulateHeaderTables()
        {
            if (Model == null)
            {
                return;
            }

            // An exception that escapes the ValidateAdd wrappers ends the fill at that point and
            // is logged as a warning; the cells after it are left as they were.
            try
            {
                AutomationProperties.SetName(expandedTable, $"{Model.DisplaySubject} {Model.timeReceived.ToLocalTime()}");
                subjectCell.Blocks.Clear();
                // The subject is semi-bold only when the raw subject has non-blank text; otherwise
                // DisplaySubject is shown at normal weight.
                subjectCell.Blocks.Add(ValidateAdd(() => new Paragraph(new Run(Model.DisplaySubject)) { FontWeight = (Model.subject?.IsNotBlank() ?? false) ? FontWeights.SemiBold : FontWeights.Normal }));
                dateCell.Blocks.Clear();
                dateCell.Blocks.Add(ValidateAdd(() => new Paragraph(new Run(Model.ReceivedTimeStamp()))));
                fromCell.Blocks.Clear();
                fromCell.Blocks.Add(ValidateAdd(() => AddressesToParagraph(Model.from)));
                // Removed and then re-added, so the to row moves to the end of the group; with a
                // null or empty list it stays removed.
                RemoveIfNeeded(expandedRowGroup.Rows, toRow);
                if (Model.to?.Any() ?? false)
                {
                    AddIfNeeded(expandedRowGroup.Rows, toRow);
                    toCell.Blocks.Clear();
                    toCell.Blocks.Add(ValidateAdd(() => AddressesToParagraph(Model.to)));
                }

                if (Model.PrimaryReplyAddress != null && Model.PrimaryReplyAddress != Model?.from?.FirstOrDefault()?.Email)
                {
                    if (RowsDoesNotContain(expandedRowGroup.Rows, replyToRow))
                    {
                        // Index 3 puts the row right after from and before to; the first three
                        // rows are never removed, so the index is always valid.
                        expandedRowGroup.Rows.Insert(3, replyToRow);
                    }
                    replyToCell.Blocks.Clear();
                    // Goes through AddressesToParagraph as a one-entry list, so it gets the same
                    // hyperlink and menu as the other addresses.
                    replyToCell.Blocks.Add(ValidateAdd(() => AddressesToParagraph(new EmailAddress[] { new EmailAddress { userInputForm = Model.PrimaryReplyAddress } })));
                }
                else
                {
                    RemoveIfNeeded(expandedRowGroup.Rows, replyToRow);
                }

                RemoveIfNeeded(expandedRowGroup.Rows, ccRow);
                if (Model.cc?.Any() ?? false)
                {
                    AddIfNeeded(expandedRowGroup.Rows, ccRow);
                    ccCell.Blocks.Clear();
                    ccCell.Blocks.Add(ValidateAdd(() => AddressesToParagraph(Model.cc)));
                }

                RemoveIfNeeded(expandedRowGroup.Rows, bccRow);
                if (Model.bcc?.Any() ?? false)
                {
                    AddIfNeeded(expandedRowGroup.Rows, bccRow);
                    bccCell.Blocks.Clear();
                    bccCell.Blocks.Add(ValidateAdd(() => AddressesToParagraph(Model.bcc)));
                }

                // Removing and then re-adding keeps this row last, after any optional rows
                // appended above.
                RemoveIfNeeded(expandedRowGroup.Rows, fullHeaderRow);
                AddIfNeeded(expandedRowGroup.Rows, fullHeaderRow);
                // The lambda reads Model only when clicked, so it requests the full header of
                // whichever message is the DataContext at that moment.
                fullHeaderLink.Command = new DelegateCommand(() => { CommandHandler.Instance.HandleCommand(new CommandData("showFullMailHeader", Model.uid)); });

                // Setting Text replaces the previous message's inlines. With a blank raw subject,
                // the label stays bold from the paragraph and DisplaySubject is appended as a
                // normal-weight run.
                if (Model.subject?.IsNotBlank() ?? false)
                {
                    collapsedSubject.Text = Properties.Resources.MailHeaderSubjectField + " " + Model.DisplaySubject;
                }
                else
                {
                    collapsedSubject.Text = Properties.Resources.MailHeaderSubjectField + " ";
                    collapsedSubject.Inlines.Add(ValidateAdd(() => new Run(Model.DisplaySubject) { FontWeight = FontWeights.Normal }));
                }
                collapsedDate.Inlines.Clear();
                collapsedDate.Inlines.Add(new Run(Properties.Resources.MailHeaderDateField + " ") { FontWeight = FontWeights.Bold });
                collapsedDate.Inlines.Add(Model.ReceivedTimeStamp());
                collapsedFrom.Inlines.Clear();
                collapsedFrom.Inlines.Add(new Run(Properties.Resources.MailHeaderFromField + " ") { FontWeight = FontWeights.Bold });
                // Only the first inline of the sender paragraph is used, which is the hyperlink of
                // the first usable sender; any further senders are left out of the collapsed view.
                collapsedFrom.Inlines.Add(ValidateAdd(() => AddressesToParagraph(Model.from).Inlines.FirstInline));
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failure in PopulateHeaderTables  - probably bad header data - continuing with a partial header display.");
            }

        }

        /// <summary>
        /// Builds one paragraph of address hyperlinks. A null list gives an empty paragraph, and
        /// entries that are null or whose Email is null, empty or whitespace are skipped.
        /// </summary>
        private Paragraph AddressesToParagraph(IList<IEmailAddress> addresses)
        {
            Paragraph addrParagraph = new Paragraph();

            if (addresses == null)
            {
                return addrParagraph;
            }

            for (var i = 0; i < addresses.Count; i++)
            {
                // Keeps a value for the log message if reading the entry throws before Email is
                // read.
                string address = "UNKNOWN";
                try
                {
                    address = addresses?[i]?.Email;
                    var friendlyName = addresses?[i]?.Name;
                    if (string.IsNullOrEmpty(address))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(address))
                    {
                        // Used only as the tooltip; clicking routes SendMailCommand instead.
                        var link = $"mailto:{address}";

                        // The same converted parameter goes to the hyperlink and to the send-mail
                        // menu item, so both compose with identical data.
                        var mailDataCommandParam = converter.Convert(new string[] { address }, typeof(IMailData), null, System.Globalization.CultureInfo.InvariantCulture);
                        var hyperLink = new Hyperlink(new Run(address))
                        {
                            Command = SendMailCommand,
                            CommandParameter = mailDataCommandParam,
                            ToolTip = link
                        };
                        // Each menu command captures this iteration's address and friendlyName,
                        // which are declared inside the loop, so every link acts on its own
                        // address.
                        var contextMenu = new ContextMenu();
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.Copy,
                            Command = new DelegateCommand(() => { StringUtil.SafeClipboardText(address); })
                        });
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.SendMailLabel,
                            Command = SendMailCommand,
                            CommandParameter = mailDataCommandParam
                        });
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.AddAddress,
                            Command = new DelegateCommand(() => { EmailModel.NewAddressContactFromMailInfo(address, friendlyName, true); })
                        });
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.ShowSpamSettings,
                            Command = new DelegateCommand(() => { CommandHandler.Instance.HandleCommand("ShowSpamSettings"); })
                        });
                        contextMenu.Items.Add(new MenuItem()
                        {
                            Header = Properties.Resources.ReadMailAddToBlockedaddresses, Command = new DelegateCommand(() => { MailSettings.Instance.AppendAddressToBlockedAddresses(address, true); })
                        });
                        hyperLink.ContextMenu = contextMenu;
                        addrParagraph.Inlines.Add(hyperLink);
                        // The separator follows every entry except the one at the final index.
                        if (i < addresses.Count - 1)
                        {
                            addrParagraph.Inlines.Add(this.AddressSeparator);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one address is logged, and the loop goes on to the next.
                    logger.Error(ex, "MailHeaderControl - Error creating hyperlink for address {0}", address);
                }
            }
            return addrParagraph;
        }

        /// <summary>
        /// IsChecked has already flipped when the click arrives, so refreshing swaps in the
        /// matching table.
        /// </summary>
        private void toggleCollapse_Clicked(object sender, RoutedEventArgs e)
        {
            RefreshMailHeader();
        }

        /// <summary>
        /// Makes the expanded table the document's only block when unchecked, and the collapsed
        /// table otherwise; does nothing without a model.
        /// </summary>
        private void RefreshMailHeader()
        {
            if (Model != null)
            {
                mailHeaderDocument.Blocks.Clear();
                if (toggleCollapse.IsChecked == false)
                {
                    mailHeaderDocument.Blocks.Add(expandedTable);
                }
                else
                {
                    mailHeaderDocument.Blocks.Add(collapsedTable);
                }
            }
        }

        /// <summary>
        /// Handles SendMailCommand from hyperlinks and menu items, passing the converted address
        /// data along and forcing a new compose window.
        /// </summary>
        void ExecuteSendMailCommand(object sender, ExecutedRoutedEventArgs e)
        {
            var data = new CommandData("composeMail") { forceNewWindow = true };
            CommandHandler.Instance.HandleCommand(data, e.Parameter);
        }
    }
}
