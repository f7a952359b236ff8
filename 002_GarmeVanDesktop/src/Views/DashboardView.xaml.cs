/*
 * Draws a two-line trend chart of debt and collection amounts on a canvas, taken from the view
 * model's TrendPoints. The view subscribes to the current DashboardViewModel's property changes
 * and moves that subscription whenever the DataContext changes. It redraws when TrendPoints
 * changes, when the data context changes or when the canvas is resized. Each redraw removes the
 * previous axis labels and clears both polylines, then scales every point against the largest
 * amount of either series.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeVan.Application.Services;
using GarmeVan.Desktop.ViewModels;

namespace GarmeVan.Desktop.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing here stops a replaced view model from still triggering redraws of this
            // view.
            if (e.OldValue is DashboardViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is DashboardViewModel viewModel)
            {
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            DrawTrendChart();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DashboardViewModel.TrendPoints))
            {
                // Invoke runs the redraw on the UI thread, in case the view model raises the event
                // from another thread.
                Dispatcher.Invoke(DrawTrendChart);
            }
        }

        private void TrendCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawTrendChart();
        }

        private void DrawTrendChart()
        {
            // Axis labels are recognised by their Tag, so other TextBlocks on the canvas are kept.
            // ToList copies the labels first so the children collection is not modified while it
            // is being enumerated.
            foreach (var label in TrendCanvas.Children.OfType<TextBlock>().Where(t => Equals(t.Tag, "AxisLabel")).ToList())
            {
                TrendCanvas.Children.Remove(label);
            }

            DebtPolyline.Points = new PointCollection();
            CollectionPolyline.Points = new PointCollection();

            if (DataContext is not DashboardViewModel vm)
            {
                return;
            }
            
            var points = vm.TrendPoints;
            var width = TrendCanvas.ActualWidth;
            var height = TrendCanvas.ActualHeight;
            // 4 pixels on the left and 18 at the bottom are reserved for labels. Drawing needs at
            // least two points and positive space.
            var chartWidth = width - 4;
            var chartHeight = height - 18;
            
            if (points.Count < 2 || chartWidth <= 0 || chartHeight <= 0) return;

            var maxAmount = points.Max(p => Math.Max(p.DebtAmount, p.CollectionAmount));
            // A zero maximum would divide by zero below, so an all-zero series draws nothing.
            if (maxAmount <= 0) return;

            var count = points.Count;
            var debtPoints = new PointCollection();
            var collectionPoints = new PointCollection();

            for (int i = 0; i < count; i++)
            {
                // Points are spaced evenly. With chartWidth 400 and 5 points, x is 4, 104, 204,
                // 304 and 404. y is inverted, so the maximum sits at the top (0) and zero sits at
                // chartHeight.
                var xPos = 4 + (count == 1 ? 0 : i * (chartWidth / (count - 1)));
                var debtYPos = chartHeight - (double)(points[i].DebtAmount / maxAmount) * chartHeight;
                var collectionYPos = chartHeight - (double)(points[i].CollectionAmount / maxAmount) * chartHeight;

                debtPoints.Add(new Point(xPos, debtYPos));
                collectionPoints.Add(new Point(xPos, collectionYPos));
            }

            DebtPolyline.Points = debtPoints;
            CollectionPolyline.Points = collectionPoints;

            AddAxisLabel("0", 2, chartHeight - 6);
            AddAxisLabel((maxAmount / 2).ToString("N0"), 2, chartHeight / 2 - 6);
            AddAxisLabel(maxAmount.ToString("N0"), 2, 0);

            var labelCount = Math.Min(5, count);
            for (int i = 0; i < labelCount; i++)
            {
                // Up to five date labels are placed at evenly spread indices. With 11 points,
                // integer division of i*10/4 picks indices 0, 2, 5, 7 and 10.
                var pointIndex = labelCount == 1 ? 0 : i * (count - 1) / (labelCount - 1);
                var xPos = 4 + (count == 1 ? 0 : pointIndex * (chartWidth / (count - 1)));
                // Each label is moved 15 pixels left of its point and clamped at 0 so it stays on
                // the canvas.
                AddAxisLabel(points[pointIndex].Date.ToString("dd.MM"), Math.Max(0, xPos - 15), chartHeight + 2);
            }
        }

        private void AddAxisLabel(string text, double left, double top)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = (Brush)FindResource("BrushTextSecondary"),
                Tag = "AxisLabel"
            };

            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, top);
            TrendCanvas.Children.Add(textBlock);
        }
    }
}
