/*
 * A window for creating, editing and deleting customer tags and, when opened with a customer id,
 * for choosing which tags that customer carries. Every load reads all tags through the tag service
 * and, for a customer, the ids already assigned, then rebuilds the row list bound to the grid.
 * Add, update and delete call the service and then reload, so the grid and the customer counts
 * always come from the service. Assignment state lives only in the rows' IsAssigned flags until
 * the assign button sends the checked ids and closes the window with a true result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GarmeVan.Application.Services;

namespace GarmeVan.Desktop.Views
{
    public partial class CustomerTagsDialog : Window
    {
        private readonly ICustomerTagService _tagService;
        private readonly IDialogService _dialogService;
        private readonly Guid? _customerId;
        /// <summary>
        /// Rows bound to the grid. The checkbox column writes IsAssigned into these objects, and
        /// the assign save reads it back from them.
        /// </summary>
        private readonly List<TagRow> _rows = new();
        /// <summary>
        /// Id of the tag whose name and colour are in the form; null means the save button creates
        /// a new tag.
        /// </summary>
        private Guid? _editingTagId;

        public CustomerTagsDialog(
            ICustomerTagService tagService,
            IDialogService dialogService,
            Guid? customerId = null)
        {
            InitializeComponent();
            _tagService = tagService;
            _dialogService = dialogService;
            _customerId = customerId;

            // Without a customer, the assignment column and its save button are hidden, so the
            // dialog only manages tags.
            if (_customerId.HasValue)
            {
                TxtSubtitle.Text = "Bu müşteriye atanacak etiketleri işaretleyin; yeni etiket de ekleyebilirsiniz.";
                AssignColumn.Visibility = Visibility.Visible;
                BtnAssignSave.Visibility = Visibility.Visible;
            }
            else
            {
                AssignColumn.Visibility = Visibility.Collapsed;
                BtnAssignSave.Visibility = Visibility.Collapsed;
            }

            // Loading waits for the Loaded event. LoadAsync catches its own exceptions, so this
            // async handler does not throw.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var tags = await _tagService.GetTagsAsync();
                // Assigned ids go into a hash set so each row's check is a direct lookup. Without
                // a customer the set is empty and every box starts unchecked.
                var assigned = _customerId.HasValue
                    ? (await _tagService.GetTagsOfCustomerAsync(_customerId.Value)).Select(t => t.Id).ToHashSet()
                    : new HashSet<Guid>();

                // The same list instance is cleared, refilled and reassigned. Setting ItemsSource
                // to null first forces the grid to rebind, because assigning the identical
                // reference alone would not refresh it.
                TagsGrid.ItemsSource = null;
                _rows.Clear();
                foreach (var t in tags)
                {
                    _rows.Add(new TagRow
                    {
                        Id = t.Id,
                        Name = t.Name,
                        ColorHex = t.Color,
                        CustomerCount = t.CustomerCount,
                        IsAssigned = assigned.Contains(t.Id),
                    });
                }

                TagsGrid.ItemsSource = _rows;
                TxtEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Etiketler yüklenirken hata oluştu.");
                _dialogService.ShowError("Hata", $"Etiketler yüklenemedi: {ex.Message}");
            }
        }

        private async void BtnSaveTag_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtTagName.Text.Trim();
            // A blank colour is sent as null rather than as an empty or whitespace string.
            var color = string.IsNullOrWhiteSpace(TxtTagColor.Text) ? null : TxtTagColor.Text.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                _dialogService.ShowWarning("Uyarı", "Etiket adı zorunludur.");
                return;
            }

            try
            {
                if (_editingTagId.HasValue)
                    await _tagService.UpdateAsync(_editingTagId.Value, name, color);
                else
                    await _tagService.CreateAsync(name, color);

                // Resetting the form ends edit mode after a successful save. If the save fails,
                // the entered values stay in the form for correction.
                ResetForm();
                // Reloading rebuilds the rows from the service's assigned set, so checkbox changes
                // that were not yet saved are lost.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("Hata", ex.Message);
            }
        }

        private void BtnEditTag_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its TagRow in Tag; clicks from any other sender are
            // ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not TagRow row) return;
            _editingTagId = row.Id;
            TxtTagName.Text = row.Name;
            TxtTagColor.Text = row.ColorHex ?? string.Empty;
            BtnSaveTag.Content = "Güncelle";
            BtnCancelEdit.Visibility = Visibility.Visible;
        }

        private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            ResetForm();
        }

        private void ResetForm()
        {
            _editingTagId = null;
            TxtTagName.Text = string.Empty;
            TxtTagColor.Text = string.Empty;
            BtnSaveTag.Content = "Ekle";
            BtnCancelEdit.Visibility = Visibility.Collapsed;
        }

        private async void BtnDeleteTag_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not TagRow row) return;

            if (!_dialogService.ShowConfirmation("Etiketi Sil",
                    $"'{row.Name}' etiketini silmek istediğinize emin misiniz? Bu etiket, atanmış olduğu tüm müşterilerden de kaldırılacaktır."))
                return;

            try
            {
                await _tagService.DeleteAsync(row.Id);
                // If the deleted tag was in the form, the form is reset so a later save does not
                // try to update the deleted id.
                if (_editingTagId == row.Id)
                    ResetForm();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("Hata", ex.Message);
            }
        }

        private async void BtnAssignSave_Click(object sender, RoutedEventArgs e)
        {
            if (!_customerId.HasValue) return;

            try
            {
                // All checked ids are passed in one call; when nothing is checked, this is an
                // empty list.
                var selected = _rows.Where(r => r.IsAssigned).Select(r => r.Id).ToList();
                await _tagService.AssignAsync(_customerId.Value, selected);
                // A true DialogResult tells the caller the assignment was saved. On an error the
                // dialog stays open.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("Hata", $"Etiketler kaydedilemedi: {ex.Message}");
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Etiketler ekranındaki tablo satırı — "Bu müşteriye ata" kutucuğunun durumunu canlı tutar.</summary>
        private sealed class TagRow : INotifyPropertyChanged
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public string? ColorHex { get; set; }
            public int CustomerCount { get; set; }
            /// <summary>
            /// Only IsAssigned raises PropertyChanged. The other properties are set once when the
            /// row is built in LoadAsync.
            /// </summary>
            private bool _isAssigned;

            public bool IsAssigned
            {
                get => _isAssigned;
                set
                {
                    if (_isAssigned == value) return;
                    _isAssigned = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAssigned)));
                }
            }

            /// <summary>
            /// Builds a new brush on each read. A missing or unparseable colour string falls back
            /// to the fixed default colour instead of throwing.
            /// </summary>
            public Brush ColorBrush
            {
                get
                {
                    try
                    {
                        return string.IsNullOrWhiteSpace(ColorHex)
                            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"))
                            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorHex!));
                    }
                    catch { return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")); }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
