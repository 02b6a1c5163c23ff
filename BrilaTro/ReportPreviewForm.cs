using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using FastReport;
using FastReport.Barcode;
using FastReport.Export.Pdf;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro;
