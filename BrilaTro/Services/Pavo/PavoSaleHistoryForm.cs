/*
 * Shows a dialog of past sales returned by a loader delegate, and lets the user cancel one by its
 * document number through a second delegate. Loading and cancelling run on a thread-pool thread
 * and hand their result back to the UI thread with BeginInvoke. The shared _busy flag, set through
 * SetBusy, disables the controls and makes new load or cancel requests return early until the
 * result is applied. Selecting a row copies its document number into the text box, and a cancel
 * request always uses the text box value. After a successful cancel, the matching rows are marked
 * locally without reloading the list.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace BrilaTro.Services.Pavo
{
    internal sealed class PavoSaleHistoryForm : Form
    {
        /// <summary>
        /// Either delegate may be null. A null loader yields an empty result, and a null cancel
        /// delegate makes the cancel button show a warning instead of sending anything.
        /// </summary>
        private readonly Func<PavoSaleQueryResult> _loader;
        private readonly Func<string, PavoOperationResult> _cancelByInvoiceNo;

        private readonly Label _lblInfo;
        private readonly ListView _list;
        private readonly TextBox _txtInvoiceNo;
        private readonly Button _btnRefresh;
        private readonly Button _btnDetail;
        private readonly Button _btnCancelSale;
        private readonly Button _btnClose;

        /// <summary>
        /// True while a background load or cancel is running; it is read and written only on the UI
        /// thread.
        /// </summary>
        private bool _busy;

        public PavoSaleHistoryForm(
            Func<PavoSaleQueryResult> loader,
            Func<string, PavoOperationResult> cancelByInvoiceNo)
        {
            _loader = loader;
            _cancelByInvoiceNo = cancelByInvoiceNo;

            Text = "Geçmiş Satışlar";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(920, 580);
            Size = new Size(1100, 680);
            Font = new Font("Segoe UI", 9.5f);
            ShowInTaskbar = false;
            MinimizeBox = false;

            _lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 72,
                Padding = new Padding(12, 10, 12, 6)
            };

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 126
            };

            var lblInv = new Label
            {
                Text = "Belge No (InvoiceNo)",
                Left = 12,
                Top = 10,
                Width = 240,
                AutoSize = false
            };

            _txtInvoiceNo = new TextBox
            {
                Left = 12,
                Top = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            _btnClose = NewActionButton("Kapat", Color.WhiteSmoke, Color.Black);
            _btnRefresh = NewActionButton("Yenile", Color.WhiteSmoke, Color.Black);
            _btnDetail = NewActionButton("Satış Detayı", Color.WhiteSmoke, Color.Black);
            _btnCancelSale = NewActionButton("FİŞ İPTAL", Color.Firebrick, Color.White);
            // Together with CancelButton below, this lets Esc or the button close the dialog with
            // a Cancel result.
            _btnClose.DialogResult = DialogResult.Cancel;

            bottom.Controls.AddRange(new Control[]
            {
                lblInv, _txtInvoiceNo, _btnClose, _btnRefresh, _btnDetail, _btnCancelSale
            });

            // The buttons are placed by hand, so they must be re-placed on every resize of the
            // panel.
            bottom.Resize += (_, __) => LayoutBottom(bottom);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };

            _list.Columns.Add("Tarih / Saat");
            _list.Columns.Add("Fatura No (InvoiceNo)");
            _list.Columns.Add("İşlem No");
            _list.Columns.Add("Tutar");
            _list.Columns.Add("Ödeme Türü");
            _list.Columns.Add("Durum");

            // Selecting a row fills the document number box; a double-click opens the same detail
            // view as the detail button.
            _list.SelectedIndexChanged += (_, __) => FillInvoiceFromSelection();
            _list.DoubleClick += (_, __) => ShowSelectedDetail();
            _list.Resize += (_, __) => ResizeColumns();

            // Refresh passes true, so Bind keeps the typed number and reports an empty result; the
            // first load, from the Load handler, passes false.
            _btnRefresh.Click += (_, __) => LoadRows(true);
            _btnDetail.Click += (_, __) => ShowSelectedDetail();
            _btnCancelSale.Click += (_, __) => CancelSelectedSale();

            CancelButton = _btnClose;
            // The Fill list is added before the docked panel and label, so docking gives it only
            // the space they leave.
            Controls.Add(_list);
            Controls.Add(bottom);
            Controls.Add(_lblInfo);

            Load += (_, __) =>
            {
                LayoutBottom(bottom);
                ResizeColumns();
                LoadRows(false);
            };
        }

        /// <summary>
        /// Visual-style background is turned off for buttons that are not WhiteSmoke, so their
        /// custom back color, such as the red cancel button, is actually drawn.
        /// </summary>
        private static Button NewActionButton(string text, Color back, Color fore)
        {
            return new Button
            {
                Text = text,
                Width = 140,
                Height = 34,
                BackColor = back,
                ForeColor = fore,
                UseVisualStyleBackColor = back == Color.WhiteSmoke
            };
        }

        /// <summary>
        /// Buttons are 140 wide and placed 150 apart from the right edge, leaving 10-pixel gaps.
        /// With a client width of 1076, right is 1064, so cancel sits at 924, detail at 774 and
        /// refresh at 624, while close stays at the left padding. The text box is at least 400 wide
        /// even when the panel is narrower.
        /// </summary>
        private void LayoutBottom(Panel bottom)
        {
            var pad = 12;
            var innerWidth = Math.Max(bottom.ClientSize.Width - (pad * 2), 400);
            _txtInvoiceNo.Width = innerWidth;

            var rowTop = 76;
            var right = bottom.ClientSize.Width - pad;
            _btnCancelSale.Location = new Point(right - _btnCancelSale.Width, rowTop);
            _btnDetail.Location = new Point(right - _btnCancelSale.Width - 150, rowTop);
            _btnRefresh.Location = new Point(right - _btnCancelSale.Width - 300, rowTop);
            _btnClose.Location = new Point(pad, rowTop);
        }

        /// <summary>
        /// The six shares add up to 100 percent of the width, with a floor of 700 so a narrow list
        /// scrolls instead of squeezing. With total 1000 the widths are 180, 180, 160, 140, 160 and
        /// 180; integer division drops any remainder.
        /// </summary>
        private void ResizeColumns()
        {
            var total = Math.Max(_list.ClientSize.Width - 8, 700);
            _list.Columns[0].Width = total * 18 / 100;
            _list.Columns[1].Width = total * 18 / 100;
            _list.Columns[2].Width = total * 16 / 100;
            _list.Columns[3].Width = total * 14 / 100;
            _list.Columns[4].Width = total * 16 / 100;
            _list.Columns[5].Width = total * 18 / 100;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _btnRefresh.Enabled = !busy;
            _btnDetail.Enabled = !busy;
            _btnCancelSale.Enabled = !busy;
            _txtInvoiceNo.Enabled = !busy;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Ignored while another request runs. The loader runs off the UI thread, and its exception
        /// message is kept and shown instead of rows. Disposal is checked both before posting and
        /// inside the posted action. The two caught exceptions cover the form closing, or having no
        /// window handle, between that check and BeginInvoke.
        /// </summary>
        private void LoadRows(bool fromRefresh)
        {
            if (_busy)
            {
                return;
            }

            SetBusy(true);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PavoSaleQueryResult data = null;
                string error = null;
                try
                {
                    data = _loader == null ? new PavoSaleQueryResult() : _loader();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (IsDisposed)
                {
                    return;
                }

                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        SetBusy(false);
                        Bind(data, error, fromRefresh);
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// The typed number is read before the list is rebuilt. Selecting the first row fires
        /// SelectedIndexChanged, which overwrites the box with that row's number. With no rows, the
        /// first load clears the box, while a refresh puts the earlier text back.
        /// </summary>
        private void Bind(PavoSaleQueryResult data, string error, bool fromRefresh)
        {
            var previousInvoiceNo = _txtInvoiceNo.Text;

            _list.BeginUpdate();
            _list.Items.Clear();
            if (data != null && data.Rows != null)
            {
                foreach (var row in data.Rows)
                {
                    _list.Items.Add(CreateItem(row));
                }
            }

            _list.EndUpdate();

            if (_list.Items.Count > 0)
            {
                _list.Items[0].Selected = true;
            }
            else if (!fromRefresh)
            {
                _txtInvoiceNo.Text = "";
            }
            else
            {
                _txtInvoiceNo.Text = previousInvoiceNo;
            }

            // Info text priority: a loader exception replaces everything; next, an API message is
            // appended to the explanation; next, an empty refresh gets a no-rows note. Otherwise
            // the explanation alone is shown, or nothing when data is null.
            var text = data == null ? "" : data.Explanation ?? "";
            if (!string.IsNullOrWhiteSpace(error))
            {
                text = error;
            }
            else if (data != null && !string.IsNullOrWhiteSpace(data.ApiMessage))
            {
                text = data.Explanation + Environment.NewLine + data.ApiMessage;
            }
            else if (fromRefresh && data != null && (data.Rows == null || data.Rows.Count == 0))
            {
                text = data.Explanation + Environment.NewLine + "Yenileme sonrası satır bulunamadı.";
            }

            _lblInfo.Text = text;
        }

        /// <summary>
        /// The cell order must match the column headers. The status text in the sixth cell is what
        /// MarkCancelled rewrites, and Tag keeps the row for later lookups.
        /// </summary>
        private ListViewItem CreateItem(PavoSaleQueryRow row)
        {
            var item = new ListViewItem(new[]
            {
                row.DateTimeText ?? "",
                row.InvoiceNo ?? "",
                row.TransactionNo ?? "",
                row.AmountText ?? "",
                row.PaymentType ?? "",
                row.Status ?? ""
            })
            {
                Tag = row
            };

            ApplyStatusColor(item, row.Status);
            return item;
        }

        /// <summary>
        /// Matches the three status texts exactly, so any other spelling or case falls back to the
        /// normal text color.
        /// </summary>
        private static void ApplyStatusColor(ListViewItem item, string status)
        {
            if (status == "İptal")
            {
                item.ForeColor = Color.Firebrick;
            }
            else if (status == "Bekliyor")
            {
                item.ForeColor = Color.DarkGoldenrod;
            }
            else if (status == "Başarılı")
            {
                item.ForeColor = Color.ForestGreen;
            }
            else
            {
                item.ForeColor = SystemColors.WindowText;
            }
        }

        private void FillInvoiceFromSelection()
        {
            if (_list.SelectedItems.Count == 0)
            {
                return;
            }

            var row = _list.SelectedItems[0].Tag as PavoSaleQueryRow;
            if (row == null)
            {
                return;
            }

            _txtInvoiceNo.Text = row.InvoiceNo ?? "";
        }

        /// <summary>
        /// Compares each listed row's trimmed number to the given one without regard to case and
        /// returns the first match. Only rows currently in the list can be found.
        /// </summary>
        private PavoSaleQueryRow FindRowByInvoiceNo(string invoiceNo)
        {
            if (string.IsNullOrWhiteSpace(invoiceNo))
            {
                return null;
            }

            foreach (ListViewItem item in _list.Items)
            {
                var row = item.Tag as PavoSaleQueryRow;
                if (row == null)
                {
                    continue;
                }

                if (string.Equals((row.InvoiceNo ?? "").Trim(), invoiceNo, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }

            return null;
        }

        /// <summary>
        /// The number comes from the text box, not from the selection, so a number typed by hand
        /// that is not in the list is still sent. The already-cancelled guard applies only when a
        /// listed row with that number has the cancelled status. The trimmed number is captured
        /// before the worker starts, so later edits to the box do not change the request.
        /// </summary>
        private void CancelSelectedSale()
        {
            if (_busy)
            {
                return;
            }

            var invoiceNo = (_txtInvoiceNo.Text ?? "").Trim();
            if (invoiceNo.Length == 0)
            {
                MessageBox.Show(
                    this,
                    "Belge No (InvoiceNo) giriniz. CancelSale gönderilmedi.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var row = FindRowByInvoiceNo(invoiceNo);
            if (row != null && row.Status == "İptal")
            {
                MessageBox.Show(
                    this,
                    "Bu satış zaten iptal edilmiş. Yeniden CancelSale gönderilmedi.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (_cancelByInvoiceNo == null)
            {
                MessageBox.Show(
                    this,
                    "PAVO iptal metodu bağlı değil.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PavoOperationResult result = null;
                string error = null;
                try
                {
                    result = _cancelByInvoiceNo(invoiceNo);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (IsDisposed)
                {
                    return;
                }

                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        SetBusy(false);
                        ShowCancelResult(invoiceNo, result, error);
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Success needs no exception, a non-null result, Success true and HasError false, and only
        /// then are the rows marked as cancelled. A failure shows the API message or a default
        /// text, plus the error code when one is present.
        /// </summary>
        private void ShowCancelResult(string invoiceNo, PavoOperationResult result, string error)
        {
            var success = string.IsNullOrWhiteSpace(error) &&
                          result != null &&
                          result.Success &&
                          !result.HasError;

            string message;
            if (!string.IsNullOrWhiteSpace(error))
            {
                message = "PAVO satışı iptal edilemedi. " + error + Environment.NewLine + "InvoiceNo: " + invoiceNo;
            }
            else if (success)
            {
                message = string.IsNullOrWhiteSpace(result.Message)
                    ? "Tamamlanmış satış iptal edildi. InvoiceNo: " + invoiceNo
                    : result.Message + Environment.NewLine + "InvoiceNo: " + invoiceNo;
                MarkCancelled(invoiceNo);
            }
            else
            {
                message = result == null || string.IsNullOrWhiteSpace(result.Message)
                    ? "PAVO satışı iptal edilemedi."
                    : result.Message;
                if (result != null && result.ErrorCode.HasValue)
                {
                    message += Environment.NewLine + "ErrorCode: " +
                               result.ErrorCode.Value.ToString(CultureInfo.InvariantCulture);
                }
                message += Environment.NewLine + "InvoiceNo: " + invoiceNo;
            }

            MessageBox.Show(
                this,
                message,
                Text,
                MessageBoxButtons.OK,
                success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Every listed row with this number is updated, not only the first. Setting the row's
        /// Status as well as the cell text makes a later cancel of the same number stop at the
        /// already-cancelled guard.
        /// </summary>
        private void MarkCancelled(string invoiceNo)
        {
            foreach (ListViewItem item in _list.Items)
            {
                var row = item.Tag as PavoSaleQueryRow;
                if (row == null)
                {
                    continue;
                }

                if (!string.Equals((row.InvoiceNo ?? "").Trim(), invoiceNo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                row.Status = "İptal";
                if (item.SubItems.Count > 5)
                {
                    item.SubItems[5].Text = "İptal";
                }
                ApplyStatusColor(item, row.Status);
            }
        }

        /// <summary>
        /// Shows the selected row's detail text, read-only, in a modal window that is disposed once
        /// closed. The single button is both the accept and the cancel button, so Enter and Esc
        /// both close the window.
        /// </summary>
        private void ShowSelectedDetail()
        {
            if (_list.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Önce listeden bir satış seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var row = _list.SelectedItems[0].Tag as PavoSaleQueryRow;
            if (row == null)
            {
                return;
            }

            using (var form = new Form())
            {
                form.Text = "Satış Detayı";
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimumSize = new Size(720, 480);
                form.Size = new Size(860, 560);
                form.ShowInTaskbar = false;
                form.MinimizeBox = false;

                var txt = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill,
                    Font = new Font("Consolas", 9.5f),
                    Text = row.DetailText ?? ""
                };

                var btn = new Button
                {
                    Text = "Kapat",
                    DialogResult = DialogResult.OK,
                    Dock = DockStyle.Bottom,
                    Height = 36
                };

                // The Fill text box is added before the bottom-docked button, so the button keeps
                // its strip along the bottom.
                form.Controls.Add(txt);
                form.Controls.Add(btn);
                form.AcceptButton = btn;
                form.CancelButton = btn;
                form.ShowDialog(this);
            }
        }
    }
}
