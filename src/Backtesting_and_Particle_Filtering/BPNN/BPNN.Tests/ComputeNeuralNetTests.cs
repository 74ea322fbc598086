/*
 * Checks ComputeNeuralNet through its public constructors, methods and result fields, using
 * synthetic series whose exact values are known. Each test builds data with Series or its own
 * generator, fits a network, and compares the row counts, errors, correlations and forecasts
 * against values recomputed from that data. A constant column serves as a fixed point that every
 * fit and forecast must return unchanged. default_net is built once and only read, so tests that
 * share it do not depend on the order they run in.
 */
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace BPNN.Tests
{
    // Tests of ComputeNeuralNet through its public constructors, methods and result fields
    public class ComputeNeuralNetTests
    {
        // rows x 3 series: two varying columns and the constant 7 in column constant_col
        static Matrix<double> Series(int rows, int constant_col = 2)
        {
            // Column 0 gets no trend, because the 0.02 * i * j term is zero when j is 0; for
            // example, row 30 of column 1 is 10 + sin(11) + 0.6.
            return Matrix<double>.Build.Dense(rows, 3, (i, j) => j == constant_col ? 7 : 10 + Math.Sin(i / 3.0 + j) + 0.02 * i * j);
        }

        static double MeanSquare(Matrix<double> m)
        {
            // Averages the squares of every entry over all rows and columns together, so it
            // matches both a per-column MSE and the total MSE.
            return m.PointwisePower(2).Enumerate().Average();
        }

        // fitted once with defaults, shared by the tests that only read it
        static readonly ComputeNeuralNet default_net = new ComputeNeuralNet(Series(60));

        [Fact]
        public void Fit_with_defaults_uses_lag_3_and_gives_back_the_constant_column()
        {
            // With the default lag of 3, the first 3 of the 60 rows only feed inputs, which leaves
            // 57 fitted rows.
            Assert.Equal(3, default_net.global_lag);
            Assert.Equal(57, default_net.fitted_values.RowCount);
            Assert.Equal(3, default_net.fitted_values.ColumnCount);
            // Exact equality is expected here, with no tolerance, so the constant column must come
            // back as 7 itself.
            Assert.All(default_net.fitted_values.Column(2), v => Assert.Equal(7, v));
        }

        [Theory]
        [InlineData(6, 2)]
        [InlineData(11, 1)]
        public void Default_lag_falls_as_the_varying_columns_grow(int columns, int lag)
        {
            // Every column varies with the row, so each of them counts toward the number of
            // varying columns.
            Matrix<double> data = Matrix<double>.Build.Dense(30, columns, (i, j) => Math.Sin(i / 3.0 + j));

            // Only the default lag differs between the cases, so fitted rows equal 30 - lag,
            // giving 28 rows for 6 columns and 29 rows for 11.
            Assert.Equal(30 - lag, new ComputeNeuralNet(data).fitted_values.RowCount);
        }

        [Fact]
        public void Hold_out_error_is_the_mean_squared_difference_over_all_or_the_first_K_columns()
        {
            // Rows 50 to 59 are held out, which gives 10 hold-out rows.
            ComputeNeuralNet all_columns = new ComputeNeuralNet(Series(60), 50);
            // The third argument 1 limits the hold-out error to the first column.
            ComputeNeuralNet first_column = new ComputeNeuralNet(Series(60), 50, 1);

            Matrix<double> differences = all_columns.unscaled_predictions - all_columns.unscaled_output_global;
            Assert.Equal(10, differences.RowCount);
            // The tolerance is 10 decimal places, so the field must equal the recomputed mean
            // square.
            Assert.Equal(MeanSquare(differences), all_columns.OutofSampleMSE, 10);
            Assert.InRange(all_columns.OutofSampleCorr, -1, 1);
            differences = first_column.unscaled_predictions - first_column.unscaled_output_global;
            // The slice takes all 10 hold-out rows of column 0 only.
            Assert.Equal(MeanSquare(differences.SubMatrix(0, 10, 0, 1)), first_column.OutofSampleMSE, 10);
        }

        [Fact]
        public void Constructor_with_activation_nodes_and_lag_uses_the_lag_and_rejects_an_unknown_activation()
        {
            // A lag of 1 leaves 60 - 1 = 59 fitted rows.
            ComputeNeuralNet net = new ComputeNeuralNet(Series(60), "tanh", new int[] { 6 }, 50, 1);

            Assert.Equal(59, net.fitted_values.RowCount);
            Assert.True(double.IsFinite(net.OutofSampleMSE));
            Assert.Equal(4, net.ForecastAhead(4).RowCount);
            // An activation name the class does not accept must throw ApplicationException.
            Assert.Throws<ApplicationException>(() => new ComputeNeuralNet(Series(60), "relu", 0, 2));
        }

        [Fact]
        public void ForecastAhead_gives_horizon_rows_keeps_the_constant_and_rejects_horizon_0()
        {
            Matrix<double> forecast = default_net.ForecastAhead(5);

            Assert.Equal(5, forecast.RowCount);
            Assert.All(forecast.Column(2), v => Assert.Equal(7, v));
            // Column 0 of Series is 10 + sin(i/3), which lies between 9 and 11, so the range
            // allows a 1.5 margin on each side.
            Assert.All(forecast.Column(0), v => Assert.InRange(v, 8.5, 11.5));
            Assert.Throws<ApplicationException>(() => default_net.ForecastAhead(0));
            Assert.Throws<ApplicationException>(() => default_net.ForecastAhead_scenario(0, new int[] { 0 }, Matrix<double>.Build.Dense(1, 1)));
        }

        [Theory]
        [InlineData(2, 0)]
        [InlineData(0, 2)]
        public void Scenario_forecast_puts_the_given_values_in_their_column_around_a_constant_column(int constant_col, int given_col)
        {
            // When the constant column is 2, the test reuses the shared default fit instead of
            // fitting again.
            ComputeNeuralNet net = constant_col == 2 ? default_net : new ComputeNeuralNet(Series(60, constant_col));
            Matrix<double> given = Matrix<double>.Build.DenseOfArray(new double[,] { { 10.5 }, { 10.8 }, { 11.0 } });
            int[] cols = { given_col };

            Matrix<double> forecast = net.ForecastAhead_scenario(3, cols, given);

            Assert.Equal(3, forecast.RowCount);
            for (int i = 0; i < 3; i++)
            {
                // The given value must appear unchanged in its column at each step.
                Assert.Equal(given[i, 0], forecast[i, given_col], 10);
                Assert.Equal(7, forecast[i, constant_col]);
            }
            // the same cols again, with one row held for every step
            forecast = net.ForecastAhead_scenario(3, cols, given.SubMatrix(0, 1, 0, 1));
            Assert.All(forecast.Column(given_col), v => Assert.Equal(10.5, v, 10));
        }

        [Fact]
        public void Hold_out_scenario_analysis_holds_the_given_column_at_its_actual_values()
        {
            int[] cols = { 2 };
            // Column 0 is the constant, and column 2 is named as the scenario column for the 10
            // hold-out rows from 50 to 59.
            ComputeNeuralNet net = new ComputeNeuralNet(Series(60, 0), 50, cols);

            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(net.unscaled_output_global[i, 2], net.unscaled_predictions[i, 2], 10);
            }
            // Column 1 is not held, so its predictions must differ from its actual values.
            Assert.NotEqual(net.unscaled_output_global.Column(1), net.unscaled_predictions.Column(1));
            Assert.Equal(10.5, net.ForecastAhead_scenario(1, cols, Matrix<double>.Build.Dense(1, 1, 10.5))[0, 2], 10);
        }

        // rows where the season position (i + starter - 1) % 4 is 1 get 3 added in column 0
        static bool Due(int i, int starter)
        {
            // With starter 1 the due rows are 1, 5, 9 and so on; with starter 3 they are 3, 7, 11
            // and so on.
            return (i + starter - 1) % 4 == 1;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void Seasonal_dummies_put_the_forecast_peaks_on_the_due_rows_and_seasonal_0_throws(int starter)
        {
            // Due rows sit near 13 and the other rows near 10, with noise of at most 0.1, so the
            // threshold of 11.5 separates them.
            Matrix<double> data = Matrix<double>.Build.Dense(83, 2, (i, j) => j == 0 ? 10 + (Due(i, starter) ? 3 : 0) + 0.1 * Math.Sin(i) : 5 + Math.Sin(i / 7.0));
            // Holding out from row 64 leaves 83 - 64 = 19 hold-out rows.
            ComputeNeuralNet net = new ComputeNeuralNet(data, 64);
            int[] node_array = { -1, -1 };

            // Refits the same object with a seasonal period of 4 and the given starter.
            net.ComputeNeuralNet_from_wrapper(data, node_array, "sigmoid", "none", 4, starter);

            Matrix<double> forecast = net.ForecastAhead(8);
            for (int i = 0; i < 8; i++)
            {
                // Forecast step i stands for row 83 + i, so the peaks must keep the season's phase
                // past the end of the data.
                Assert.Equal(Due(83 + i, starter), forecast[i, 0] > 11.5);
            }
            for (int i = 0; i < 19; i++)
            {
                // Hold-out prediction i stands for data row 64 + i.
                Assert.Equal(Due(64 + i, starter), net.unscaled_predictions[i, 0] > 11.5);
            }
            // A seasonal period of 0 must throw ApplicationException.
            Assert.Throws<ApplicationException>(() => net.ComputeNeuralNet_from_wrapper(data, node_array, "sigmoid", "none", 0, 1));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Trend_with_a_hold_out_gives_finite_error_and_correlation(bool scenario)
        {
            ComputeNeuralNet net = new ComputeNeuralNet(Series(80), 70);

            // The same test runs with and without column 0 held as a scenario column.
            net.ComputeNeuralNet_from_wrapper(Series(80), new int[] { -1, -1 }, "sigmoid", "trend", 1, 1, scenario ? new int[] { 0 } : null);

            Assert.True(double.IsFinite(net.OutofSampleMSE));
            Assert.True(double.IsFinite(net.OutofSampleCorr));
        }

        [Fact]
        public void Training_errors_are_the_mean_squared_differences_of_fitted_values_and_data()
        {
            // Fitted rows line up with data rows 3 to 59, because the lag of 3 drops the first
            // three rows.
            Matrix<double> differences = default_net.fitted_values - Series(60).SubMatrix(3, 57, 0, 3);

            for (int j = 0; j < 3; j++)
            {
                Assert.Equal(MeanSquare(differences.SubMatrix(0, 57, j, 1)), default_net.single_MSE[j], 10);
            }
            Assert.Equal(MeanSquare(differences), default_net.total_MSE, 10);
        }

        [Fact]
        public void Correlation_is_1_against_an_affine_copy_and_minus_1_against_the_negation()
        {
            Matrix<double> m = Series(20);

            // 2m + 1 is an increasing affine map of m, so the correlation is exactly 1; negating m
            // gives exactly -1.
            Assert.Equal(1, default_net.correlation_fn(m, 2 * m + 1), 10);
            Assert.Equal(-1, default_net.correlation_fn(m, -m), 10);
        }

        [Fact]
        public void Fit_over_3000_rows_uses_the_last_3000_and_rejects_a_hold_out_before_them()
        {
            // The generator gives 3100 rows and 2 varying columns.
            Matrix<double> data = Matrix<double>.Build.Dense(3100, 2, (i, j) => Math.Sin(i / 5.0 + j));

            // Only the last 3000 rows, rows 100 to 3099, are used, so a hold-out starting at row
            // 50 falls outside them and throws.
            Assert.Throws<ApplicationException>(() => new ComputeNeuralNet(data, 50));
            // 3000 rows minus the default lag of 3 leaves 2997 fitted rows.
            Assert.Equal(2997, new ComputeNeuralNet(data).fitted_values.RowCount);
        }
    }
}
