using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;

namespace BPNN
{
    public class ComputeNeuralNet
    {


        //These are what the user will most commonly be interested in after running the calculations outside of the class

        public Matrix<double> fitted_values;
        public Matrix<double> forecast_values;
        public double OutofSampleMSE;
        public double OutofSampleCorr;
        public bool convergence_flag;
        public double total_MSE;
        public Vector<double> single_MSE;
        private List<NeuralNetwork> trained_nnets;
        private Matrix<double> scaled_prediction_input;
        private Matrix<double> global_scaledminmax;
        public int global_lag;
        private int global_t;
        private int global_data_len;
        private int global_scaletype;
        private int global_q2;
        private int global_starter;
        private bool global_same_flag;
        private bool[] global_same_value_array;
        private double[] global_same_values;
        private int n_ofs; //row index at which the out of sample observations start
        public Matrix<double> unscaled_output_global;
        public Matrix<double> unscaled_predictions;
        private int K;

        /// <summary> that makes inputs the same as they were in original matrix. Assumes that output will be updated for the same value as the last measured observation </summary>    
        /// <param name = "final_output">will be updated for input </param>  
        /// <returns> Returns an updated version of the final output that has added back in the columns with constant values, and has updated the final output for the constant values</returns>  
        private Matrix<double> Recombine_Output(Matrix<double> final_output)
        {
            Matrix<double> RecomposedMatrix = Matrix<double>.Build.Dense(final_output.RowCount, global_same_value_array.GetLength(0));
            bool first_time = true;
            int data_counter = 0;
            if (global_same_flag == true)
            {
                // Walks the original columns in order. Constant columns are rebuilt from
                // global_same_values, and the others take the next column of final_output, so
                // final_output must hold exactly the non-constant columns in their original order.
                // Example: flags { false, true, false } with constant 7 give [f0, 7, f1].
                for (int j = 0; j < global_same_value_array.GetLength(0); j++)
                {
                    if (first_time == true)
                    {
                        if (global_same_value_array[j] == true)
                        {
                            RecomposedMatrix = Matrix<double>.Build.Dense(final_output.RowCount, 1, global_same_values[j]);
                        }
                        else
                        {
                            RecomposedMatrix = final_output.SubMatrix(0, final_output.RowCount, data_counter, 1);
                            data_counter++;
                        }
                        first_time = false;
                    }
                    else
                    {
                        if (global_same_value_array[j] == true)
                        {
                            RecomposedMatrix = RecomposedMatrix.Append(Matrix<double>.Build.Dense(final_output.RowCount, 1, global_same_values[j]));
                        }
                        else
                        {
                            RecomposedMatrix = RecomposedMatrix.Append(final_output.SubMatrix(0, final_output.RowCount, data_counter, 1));
                            data_counter++;
                        }
                    }
                }
            }
            else
            {
                // With no constant columns the input comes back unchanged.
                RecomposedMatrix = final_output;
            }

            return RecomposedMatrix;
        }

        /// <summary> Complete B-Matrix to account for seasonality. Used in Build_neural_net_inputs function </summary>    
        /// <param name = "season">the seasonal period of the time series </param>   
        /// <param name = "T">the length of the time series</param>
        /// <param name = "h">the number of extra rows after T that are neccessary, set to 0 by default</param>
        /// <param name = "starter">where in the seasonal cylce we start. if starter = 3, that's important. Matrix will be built accordingly.</param>
        /// <returns> Returns a matrix with 1's in correct places to create size of seasonal period -1 columns. Made like B-Matrix </returns>   
        private Matrix<double> SeasonDummy_gen(int season, int T, int starter, int h = 0)
        {
            //needs to take into account the start and the end of the data, as the data may not be perfect
            /*e.g. if dataset starts in september, and has a seasonal pattern where things in november to february are higher
            ,the dummy variable matrix would have to have the first two rows be all zeroes instead of starting with 1*/

            if (season == 1)
            {
                // A period of 1 has no seasonal columns to build. Callers only reach here with
                // seasonal above 1.
                throw new ApplicationException(string.Format("Non-seasonal time series"));
            }

            Matrix<double> dummy_vars;
            Matrix<double> dummy_vars_full;

            // The identity minus its last column gives season rows of season - 1 columns. The last
            // cycle position is the all-zero baseline.
            Matrix<double> B1f = Matrix<double>.Build.DenseIdentity(season);
            dummy_vars = B1f.RemoveColumn(season - 1);

            Matrix<double> tempA = dummy_vars;

            // Drops starter - 1 leading rows so row 0 is the dummy row for position starter.
            // starter is expected in 1..season.
            if (starter != 1)
            {
                for (int i = 0; i < (starter - 1); i++)
                {
                    tempA = tempA.RemoveRow(0);
                }
            }

            int k = 0;
            // Enough copies to cover T + h rows after the leading rows are dropped. Example:
            // season 4, starter 3, T 10 gives 2 + 3 * 4 = 14 rows, trimmed to 10.
            int kfinal = (T + h) / season + 1;

            for (k = 0; k < kfinal; k++)
            {
                tempA = tempA.Stack(dummy_vars);
            }
            dummy_vars_full = tempA.SubMatrix(0, T + h, 0, season - 1);

            return dummy_vars_full;
        }     

        /// <summary> Construct neural net matrices for input and output </summary>    
        /// <param name = "data_matrix">the times series raw data </param>   
        /// <param name = "scaletype">type of scaling user wants: 1 = scale to 1 and -1, 2 = scale to 1 and 0, 3 = scale to mean 0 standard deviation 1, 4 = scale to 0 mean </param>
        /// <param name = "node_array">array that specifies how many nodes to use at each layer</param>
        /// <param name = "type">linear, trend or dummy</param>
        /// <param name = "starter">where in the seasonal cycle the data starts</param>
        /// <param name = "seasonal">Denotes the seasonality of the time series, set to 1 by default (non-seasonal)</param>
        /// <param name = "train_input">matrix used to train the neural net when out of sample observations are set aside</param>
        /// <param name = "train_output">output matrix for train_input</param>
        /// <param name = "tune_input">input matrix for the out of sample observations</param>
        /// <param name = "tune_output">output matrix for tune_input</param>
        /// <param name = "full_train_input">matrix used to train full neural net</param> 
        /// <param name = "full_train_output">output matrix of for full_train_input</param>
        /// <param name = "full_test_input">input row used to start forecasting</param>
        /// <param name = "nodes">array that specifies how many nodes to use at each layer that is possibly different from user specified number of nodes</param>
        /// <param name = "q2">the number of seasonal dummy columns</param>
        /// <param name = "t">1 if a trend column was added, otherwise 0</param>
        /// <param name = "scaledminmax">a matrix holding the scale type and the values needed to reverse the scaling for each column</param>
        /// <param name = "same_value_array">an array that is length of number of columns in data_matrix, same_value_array[i] is true if the there is no change in the data for column i</param>
        /// <param name = "same_values">matrix that is length of number of columns in data_matrix, same_values[i] is the value that did not change for the specific column</param>
        /// <returns> a boolean value telling us whether or not there is a row with constant data provided by the user </returns>   
        private bool Build_neural_net_inputs(Matrix<double> data_matrix, int scaletype, int[] node_array, string type, int starter, out int q2, out int t, out Matrix<double> scaledminmax, out int[] nodes, out Matrix<double> train_input, out Matrix<double> train_output, out Matrix<double> tune_input, out Matrix<double> tune_output, out Matrix<double> full_train_input, out Matrix<double> full_train_output, out Matrix<double> full_test_input, out bool[] same_value_array, out double[] same_values, int seasonal = 1)
        {
            t = 0;
            q2 = 0;
            Matrix<double> scaled_input;

            int data_len = data_matrix.RowCount;
            bool same_flag = false;

            //This is checking to see if x and y values are the same, in which case we should delete them
            //This is useful when we ask a neural network to learn how to improve values that might be estimated by optimization
            //If it sees that the initial values are the true values, it will just give back the same values.
            //It is also good to identify when there is constant data that is given by the user due to a bad dataset, in which case
            // the neural network will not work.

            Matrix<double> varying_data = new DenseMatrix(data_matrix.RowCount, data_matrix.ColumnCount);
            same_value_array = new bool[data_matrix.ColumnCount];
            same_values = new double[data_matrix.ColumnCount];
            for (int i = 0; i < data_matrix.ColumnCount; i++)
            {
                var vectoredmatrix = data_matrix.Column(i);
                // Dropping columns whose max equals min keeps Ymaximum - Yminimum nonzero in
                // scale. A constant column would otherwise be divided by zero and become
                // non-finite. Recombine_Output puts these columns back from same_values.
                if (vectoredmatrix.Max() == vectoredmatrix.Min())
                {
                    same_flag = true;
                    same_value_array[i] = true;
                    same_values[i] = vectoredmatrix.Max();
                }
                else
                {
                    same_value_array[i] = false;
                    same_values[i] = 0;
                }
            }
            bool first_case_thru = true;
            if (same_flag == true)
            {
                for (int i = 0; i < data_matrix.ColumnCount; i++)
                {

                    if (first_case_thru && !same_value_array[i])
                    {
                        varying_data = data_matrix.SubMatrix(0, data_matrix.RowCount, i, 1);
                        first_case_thru = false;
                    }
                    else if (!first_case_thru && !same_value_array[i])
                    {
                        varying_data = varying_data.Append(data_matrix.SubMatrix(0, data_matrix.RowCount, i, 1));
                    }
                }
            }
            else
            {
                varying_data = data_matrix;
            }

            int horizontal_xcolumns = varying_data.ColumnCount;
            ///////////////////////////////////////////////////

            int optimal_lag;

            // A lag is only chosen while global_lag is still -1. Once set, it is kept for any
            // later call on the same object.
            if (global_lag == -1)                          //if user did not specify global_lag (set to -1 in constructor by user),
            {                                            //then select lag length based on the ncol(x) including trend and dummy
                // The count is taken before the trend column and the seasonal dummies are
                // appended, so only the non-constant data columns decide the lag. 4 columns give
                // lag 3, 7 give 2, and 11 give 1.
                if (horizontal_xcolumns <= 5)
                {
                    optimal_lag = 3;
                }
                else if ((5 < horizontal_xcolumns) && (horizontal_xcolumns <= 10))
                {
                    optimal_lag = 2;
                }
                else { optimal_lag = 1; }

                global_lag = optimal_lag;
            }

            if (type == "trend")
            {
                // The trend is 1..RowCount, appended before scaling so it is scaled with the data
                // over the full length. trend_scale later rebuilds the same 1..data_len range for
                // out-of-range steps.
                varying_data = varying_data.Append(Matrix<double>.Build.Dense(varying_data.RowCount, 1, ((i, j) => i + 1)));
                t = 1;
            }

            scale(varying_data, scaletype, out scaled_input, out scaledminmax);

            // Deterministic seasonal component can be added through constructor option
            Matrix<double> seasonaldummies;
            if (seasonal > 1)
            {
                q2 = seasonal - 1;
                // Built for data_len rows, the row count of scaled_input before the 3000-row cut
                // below.
                seasonaldummies = SeasonDummy_gen(seasonal, data_len, starter, 0);
                // Dummies are appended after scaling, so they stay 0 and 1. Trend and dummies sit
                // after the data columns in each block, so the leading ColumnCount - t - q2
                // columns are the data alone. The outputs below take exactly those.
                scaled_input = scaled_input.Append(seasonaldummies);
            }
            else if (seasonal < 1)
            {
                throw new ApplicationException(string.Format("Seasonal must be 1 or greater"));
            }

            int max_size_train_input = 3000;
            // Counted on the untruncated data. The held-out rows are the last ones, so they
            // survive the cut as long as there are fewer than 3000 of them.
            int temp_number_out_of_sample = data_matrix.RowCount - n_ofs;
            if (scaled_input.RowCount > max_size_train_input)
            {
                // Keeps only the last 3000 rows for training and forecasting. The trend and dummy
                // values were already assigned on the full length.
                scaled_input = scaled_input.SubMatrix(scaled_input.RowCount - max_size_train_input, max_size_train_input, 0, scaled_input.ColumnCount);
            }

            if (n_ofs > 0 && temp_number_out_of_sample >= max_size_train_input)
            {
                throw new ApplicationException(string.Format("Out of sample index must be in last 3000 data points"));
            }

            //storage containers for X_train, Y_train and X_test
            train_input = Matrix<double>.Build.Dense(1, 1);
            train_output = Matrix<double>.Build.Dense(1, 1);
            tune_input = Matrix<double>.Build.Dense(1, 1);
            tune_output = Matrix<double>.Build.Dense(1, 1);
            full_train_input = Matrix<double>.Build.Dense(scaled_input.RowCount - global_lag, scaled_input.ColumnCount);
            full_train_output = Matrix<double>.Build.Dense(scaled_input.RowCount - global_lag, scaled_input.ColumnCount - t);
            full_test_input = Matrix<double>.Build.Dense(1, scaled_input.ColumnCount);

            // y_t,y_(t-1),...,y_(t-p))_t + Other covariates + seasonal dummies
            for (int i = 0; i < global_lag; i++)
            {
                if (i == 0)
                {
                    if (n_ofs > 0)   //if setting aside out of sample observatons for tuning, must make train/tune sets
                    {
                        // Input row j holds blocks for rows j .. j + lag - 1, and its output is
                        // row j + lag. Example: 100 rows, n_ofs 80, lag 2 give 20 tune rows.
                        // train_input then starts 78 rows from rows 0..77, and train_output is
                        // rows 2..79.
                        train_input = scaled_input.SubMatrix(0, scaled_input.RowCount - global_lag - temp_number_out_of_sample, 0, scaled_input.ColumnCount);
                        train_output = scaled_input.SubMatrix(global_lag, scaled_input.RowCount - global_lag - temp_number_out_of_sample, 0, scaled_input.ColumnCount - t - q2);
                        // Continuing the example, tune_input's first block is rows 78..97 and
                        // tune_output is rows 80..99. So n_ofs is the index of the first held-out
                        // row.
                        tune_input = scaled_input.SubMatrix(scaled_input.RowCount - global_lag - temp_number_out_of_sample, temp_number_out_of_sample, 0, scaled_input.ColumnCount);
                        tune_output = scaled_input.SubMatrix(scaled_input.RowCount - temp_number_out_of_sample, temp_number_out_of_sample, 0, scaled_input.ColumnCount - t - q2);
                    }
                    full_train_input = scaled_input.SubMatrix(0, scaled_input.RowCount - global_lag, 0, scaled_input.ColumnCount);
                    // Output row j is scaled row j + global_lag, restricted to the data columns.
                    // The row count equals the input row count, RowCount - global_lag.
                    full_train_output = scaled_input.SubMatrix(global_lag, scaled_input.RowCount - global_lag, 0, scaled_input.ColumnCount - t - q2);


                    // A single row built from the last global_lag rows. It is the input for
                    // predicting the row after the end of the data.
                    full_test_input = scaled_input.SubMatrix(scaled_input.RowCount - global_lag, 1, 0, scaled_input.ColumnCount);

                }
                else
                {
                    if (n_ofs > 0)  //if setting aside out of sample observatons for tuning, must make train/tune sets
                    {
                        // Block i is shifted down i rows, so blocks run oldest to newest left to
                        // right. The recursive forecasts rely on this when they drop the first
                        // block.
                        train_input = train_input.Append(scaled_input.SubMatrix(i, scaled_input.RowCount - global_lag - temp_number_out_of_sample, 0, scaled_input.ColumnCount));
                        tune_input = tune_input.Append(scaled_input.SubMatrix(scaled_input.RowCount - global_lag - temp_number_out_of_sample + i, temp_number_out_of_sample, 0, scaled_input.ColumnCount));
                    }
                    full_train_input = full_train_input.Append(scaled_input.SubMatrix(i, scaled_input.RowCount - global_lag, 0, scaled_input.ColumnCount));
                    full_test_input = full_test_input.Append(scaled_input.SubMatrix(scaled_input.RowCount - global_lag + i, 1, 0, scaled_input.ColumnCount));
                }
            }

            int hidden_nodes;

            int num_hidden_layers = node_array.GetLength(0);
            nodes = new int[num_hidden_layers + 2];
            // nodes[0] is the input width, nodes[1..num_hidden_layers] are the hidden layers, and
            // the last entry is the output width. The i == 1 pass fills all hidden layers at once.
            for (int i = 0; i < 3; i++)
            {
                if (i == 0)
                {
                    nodes[i] = full_train_input.ColumnCount;
                }
                else if (i == 2)
                {
                    nodes[num_hidden_layers + 1] = full_train_output.ColumnCount;
                }
                else
                {
                    // Only node_array[0] is tested, but the array length still sets the number of
                    // hidden layers: { -1, -1 } gives two hidden layers of the default size.
                    // node_array must have at least one entry.
                    if (node_array[0] == -1)                //if user did not specify a node_array (set to -1 in constructor by default);
                    {                                       //then set nodes at min(round(sqrt(inputs + outputs)) + 10, 15) for every layer
                        for (int num_layers = 0; num_layers < node_array.GetLength(0); num_layers++)
                        {
                            // Example: 12 inputs and 4 outputs give round(sqrt(16)) + 10 = 14. 60
                            // inputs and 4 outputs give 18, which is capped to 15.
                            hidden_nodes = (int)Math.Min(Math.Round(Math.Sqrt(full_train_output.ColumnCount + full_train_input.ColumnCount)) + 10, 15.0);
                            nodes[i + num_layers] = hidden_nodes;
                        }
                    }
                    else
                    {
                        for (int num_layers = 0; num_layers < node_array.GetLength(0); num_layers++)
                        {
                            nodes[i + num_layers] = node_array[num_layers];
                        }
                    }
                }
            }

            return same_flag;
        }


//could take a specified data matrix in, and the function uses saved knowledge of what type of scaling was used to scale the inputs
//and apply the same scaling.

        private void scale_scenario(Matrix<double> m, out Matrix<double> scaled_specified_data, Matrix<double> saved_scaleminmax, int[] cols)
        {
            /*Doesnt work on shrinked matrices.
             Notice, scaletype isnt needed, since the saved_scaleminmax contains the binary info*/
            scaled_specified_data = new DenseMatrix(m.RowCount, m.ColumnCount);
            double max_val = 1;
            double min_val = 0;
            for (int k = 0; k < cols.GetLength(0); k++)
            {

                Vector<double> col = m.Column(k);
                double Yminimum = saved_scaleminmax[1, cols[k]];
                double Ymaximum = saved_scaleminmax[2, cols[k]];
                // Always maps to [0, 1] with the saved minimum (row 1) and maximum (row 2). This
                // matches scale type 2, the type ComputeNeuralNet_from_wrapper fixes. Column k of
                // m is scaled with the parameters of column cols[k], so m holds the pinned columns
                // in cols order. Result columns past cols.Length stay 0.
                Vector<double> scaled_scenario_data = ((max_val - min_val) * (col - Yminimum) / (Ymaximum - Yminimum)) + min_val;
                scaled_specified_data.SetSubMatrix(0, m.RowCount, k, 1, scaled_scenario_data.ToColumnMatrix());
            }
        }

        private void scale(Matrix<double> m, int type, out Matrix<double> scaledMatrix, out Matrix<double> scaleminmax)
        {
            scaledMatrix = new DenseMatrix(m.RowCount, m.ColumnCount);
            // Row 0 holds the scale type code per column. Rows 1 and 2 hold min and max for types
            // 1 and 2, or mean and sd for type 3. Type 4 uses only row 1 (mean).
            scaleminmax = new DenseMatrix(3, m.ColumnCount);
            for (int i = 0; i < m.ColumnCount; i++)
            {
                Vector<double> col = m.Column(i);

                //creating descriptive statistic variable to find max and min
                DescriptiveStatistics descriptive_statistics = new DescriptiveStatistics(col, false);

                //using the descriptive variable to subtract the mean from every element in vector
                double mean = descriptive_statistics.Mean;
                Vector<double> col_minus_mean = col.Subtract(mean);

                //using descriptive value to divde resulting vector from subtract by standard deviation
                double std_dev = descriptive_statistics.StandardDeviation;
                Matrix<double> col_divided_by_sd = col_minus_mean.Divide(std_dev).ToColumnMatrix();

                //using descriptive varaible to calculate largest number and smallest number in vector
                scaleminmax[1, i] = descriptive_statistics.Minimum;
                scaleminmax[2, i] = descriptive_statistics.Maximum;

                //Save Y min and max in order to transform it back to original scale and save it for the scenario analysis
                double Yminimum = scaleminmax[1, i];
                double Ymaximum = scaleminmax[2, i];

                switch (type)
                {
                    case 1:                        //apply x - col_min + (max_val - min_val)/(col_max-col_min) * (col_max - col_min), (-1, 1)
                        {

                            int max_val = 1;
                            int min_val = -1;

                            //this vectored multiplication is applying the original function (written above) to the vector
                            Vector<double> scaled_col_data = ((max_val - min_val) * (col - Yminimum) / (Ymaximum - Yminimum)) + min_val;
                            scaleminmax[0, i] = 1;
                            scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, scaled_col_data.ToColumnMatrix());
                            break;
                        }
                    case 2:
                        {
                            int max_val = 1;                //apply x - col_min + (max_val - min_val)/(col_max-col_min) * (col_max - col_min), (0, 1)
                            int min_val = 0;

                            // Example: a column ranging 10..30 maps 15 to 5 / 20 = 0.25.
                            Vector<double> scaled_col_data = ((max_val - min_val) * (col - Yminimum) / (Ymaximum - Yminimum)) + min_val;
                            scaleminmax[0, i] = 2;
                            scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, scaled_col_data.ToColumnMatrix());
                            break;
                        }
                    case 3:
                        {
                            scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, col_divided_by_sd); //apply (x - mean(x)) / sd(x)
                            scaleminmax[0, i] = 3;
                            scaleminmax[1, i] = mean;
                            scaleminmax[2, i] = std_dev;
                            break;
                        }
                    case 4:
                        {   //apply x - mean(x) to vector
                            scaledMatrix.SetSubMatrix(0, m.RowCount, i, 1, col.Subtract(mean).ToColumnMatrix());
                            scaleminmax[0, i] = 4;
                            scaleminmax[1, i] = mean;
                            break;
                        }
                    // An unknown type leaves the column all zeros and its row 0 code at 0.
                    default:
                        //if you get to this state, then you didnt scale the matrix
                        break;
                }
            }
        }
        
        //This function simply take the transformation that has already been performed and reverses it, and is used within run_neural_net
        private void reverse_scale(Matrix<double> scaledMatrix, Matrix<double> scaleminmax, out Matrix<double> reversed_scale)
        {
            reversed_scale = new DenseMatrix(scaledMatrix.RowCount, scaledMatrix.ColumnCount);
            // The type is read from column 0 and applied to every column. Only the leading columns
            // are inverted, and the output columns come first in scaleminmax order, so the trend
            // column's parameters are never read.
            int scaletype = (int)scaleminmax[0, 0];
            for (int i = 0; i < reversed_scale.ColumnCount; i++)
            {
                switch (scaletype)
                {
                    case 1:
                        {

                            // With these two values the formula sends -1 to Yminimum and 1 to
                            // Ymaximum. Example: range 10..30 turns -0.5 back into (0.5 * 20 / 2)
                            // + 10 = 15.
                            int max_val = -1;
                            int min_val = 1;
                            double Yminimum = scaleminmax[1, i];
                            double Ymaximum = scaleminmax[2, i];
                            Vector<double> col = scaledMatrix.Column(i);

                            //this vectored multiplication is applying the original function (written above) to the vector
                            Vector<double> scaled_col_data = ((col - max_val) * (Ymaximum - Yminimum) / (min_val - max_val)) + Yminimum;
                            reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, scaled_col_data.ToColumnMatrix());
                            break;
                        }
                    case 2:
                        {
                            int max_val = 1;
                            int min_val = 0;
                            double Yminimum = scaleminmax[1, i];
                            double Ymaximum = scaleminmax[2, i];
                            Vector<double> col = scaledMatrix.Column(i);

                            //this vectored multiplication is applying the original function (written above) to the vector
                            Vector<double> scaled_col_data = ((col - min_val) * (Ymaximum - Yminimum) / (max_val - min_val)) + Yminimum;
                            reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, scaled_col_data.ToColumnMatrix());

                            break;
                        }
                    case 3:
                        {
                            double mean = scaleminmax[1, i];
                            double std_dev = scaleminmax[2, i];
                            Vector<double> col = scaledMatrix.Column(i);
                            Matrix<double> tempMatrix = col.Multiply(std_dev).ToColumnMatrix();
                            Matrix<double> scaled_col_data = tempMatrix.Add(mean);
                            reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, scaled_col_data);
                            break;
                        }
                    case 4:
                        {
                            double mean = scaleminmax[1, i];
                            Vector<double> col = scaledMatrix.Column(i);
                            Matrix<double> scaled_col_data = col.ToColumnMatrix().Add(mean);
                            reversed_scale.SetSubMatrix(0, reversed_scale.RowCount, i, 1, scaled_col_data);
                            break;
                        }
                    default:
                        {
                            //if you are in this default statement, something has gone wrong badly and is unrecoverable
                            break;
                        }
                }
            }
        }

        /// <summary> Scales a specific value based on the scaling previously used for the column from original data </summary>
        /// <param name = "trend">the vector corresponding to the trend in the original dataset</param>
        /// <param name = "type">type of scaling used</param>
        /// <param name = "value">the value that corresponds to the place in the future at which we are seeking to specify a trend value</param>
        /// <returns>returns matrix with the trend scaled according to the corresponding place in augmented x matrix that the trend was scaled in </returns>  
        private Matrix<double> trend_scale(Vector<double> trend, int type, double value)
        {//used when out of sample forecast is done on the trend to obtain value outside of range, and still need it to be scaled
            // Min and max are rebuilt from the trend vector 1..data_len. For types 1 and 2 this
            // matches the mapping scale applied to the trend column. Values past data_len land
            // beyond the upper bound: data_len 100 and value 101 under type 2 give 100 / 99 ≈
            // 1.0101.
            DescriptiveStatistics descriptive_statistics = new DescriptiveStatistics(trend, false);
            double mean = descriptive_statistics.Mean;
            double descaledmean = value - mean;
            double std_dev = descriptive_statistics.StandardDeviation;
            double descaledsd = descaledmean / std_dev;

            double Yminimum = descriptive_statistics.Minimum;
            double Ymaximum = descriptive_statistics.Maximum;
            double returnedvalue = value;
            switch (type)
            {
                case 1:                        //apply x - col_min + (max_val - min_val)/(col_max-col_min) * (col_max - col_min), (-1, 1)
                    {

                        int max_val = 1;
                        int min_val = -1;

                        returnedvalue = ((max_val - min_val) * (value - Yminimum) / (Ymaximum - Yminimum)) + min_val;
                        break;
                    }
                case 2:
                    {
                        int max_val = 1;                //apply x - col_min + (max_val - min_val)/(col_max-col_min) * (col_max - col_min), (0, 1)
                        int min_val = 0;

                        returnedvalue = ((max_val - min_val) * (value - Yminimum) / (Ymaximum - Yminimum)) + min_val;
                        break;
                    }
                case 3:
                    {
                        returnedvalue = descaledmean;
                        break;
                    }
                case 4:
                    {
                        returnedvalue = descaledsd;
                        break;
                    }
                default:
                    //if you get to this state, then you didnt scale the matrix
                    break;
            }
            // Returned as a 1x1 matrix so it can be appended directly to the input row.
            return new DenseMatrix(1, 1).Add(returnedvalue);
        }

        //this function will run the back propagation neural network for a given dataset and number of hidden layers
        //also takes post-iterated inputs and outputs so the training doesn't need to be re-done for predictions
        private Matrix<double> Run_Neural_Net(int[] num_nodes, Matrix<double> input, Matrix<double> output, string act_fn, Matrix<double> scale_type, out List<NeuralNetwork> nnet_list)
        {
            Matrix<double> scaled_output = Matrix<double>.Build.Dense(output.RowCount, output.ColumnCount);
            nnet_list = new List<NeuralNetwork>();
            if (output.ColumnCount > 1)
            {
                NeuralNetwork current_net = new NeuralNetwork(num_nodes, act_fn, input, output);
                double current_threshold = 100;

                double forward_pass_result = current_net.Forward_pass();
                double forward_pass_comparison = 0;
                int counter = 0;
                bool found_neural_weights = false;
                // Trains until two successive Forward_pass results differ by no more than 1e-7, or
                // until 10000 backward passes have run.
                for (; (current_threshold > Math.Pow(10, -7)) && (counter < 10000); counter++)
                {
                    current_net.Backward_pass();
                    forward_pass_comparison = current_net.Forward_pass();
                    current_threshold = Math.Abs(forward_pass_result - forward_pass_comparison);
                    forward_pass_result = forward_pass_comparison;
                }

                // Reaching the cap means the loop ran out rather than settling. convergence_flag
                // is only ever cleared here and is set true in the constructors, so it reports
                // whether any training run on this object hit its cap.
                if (counter < 10000)
                {
                    found_neural_weights = true;
                }

                if (!found_neural_weights)
                {
                    convergence_flag = false;
                }

                // These outputs are still in scaled units, with one row per input row. Callers
                // apply reverse_scale themselves.
                scaled_output = current_net.final_outputs;

                nnet_list.Add(current_net);
            }
            else
            {
                NeuralNetwork current_net = new NeuralNetwork(num_nodes, act_fn, input, output);
                double current_threshold = 100;


                double forward_pass_result = current_net.Forward_pass();
                double forward_pass_comparison = 0;
                int counter = 0;
                bool found_neural_weights = false;
                // A single output column gets a 100000-pass cap. Training also stops once
                // Forward_pass returns 1e-6 or less.
                for (; (current_threshold > Math.Pow(10, -7)) && (counter < 100000) && (forward_pass_result > Math.Pow(10, -6)); counter++)
                {
                    current_net.Backward_pass();
                    forward_pass_comparison = current_net.Forward_pass();
                    current_threshold = Math.Abs(forward_pass_result - forward_pass_comparison);
                    forward_pass_result = forward_pass_comparison;
                }

                if (counter < 100000)
                {
                    found_neural_weights = true;
                }

                if (!found_neural_weights)
                {
                    convergence_flag = false;
                }

                scaled_output = current_net.final_outputs;

                nnet_list.Add(current_net);
            }

            return scaled_output;
        }

        public double correlation_fn(Matrix<double> mat1, Matrix<double> mat2)
        {
            // All entries of each matrix are pooled into one sample around a single overall mean.
            // If either matrix has all-equal entries, the denominator is 0 and the result is NaN.
            mat1 = mat1 - mean2(mat1);
            mat2 = mat2 - mean2(mat2);
            double corr = sum_fn(pointwise_mult(mat1, mat2)) / Math.Sqrt(sum_fn(pointwise_mult(mat1, mat1)) * sum_fn(pointwise_mult(mat2, mat2)));
            return corr;
        }

        private double mean2(Matrix<double> a)
        {
            double returnmean = 0;
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    returnmean = returnmean + a[i, j];
                }
            }
            // The mean of every entry, not per column.
            returnmean = returnmean / (a.RowCount * a.ColumnCount);
            return returnmean;
        }

        private Matrix<double> pointwise_mult(Matrix<double> a, Matrix<double> b)
        {
            Matrix<double> returnmatrix = new DenseMatrix(a.RowCount, a.ColumnCount);
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    returnmatrix[i, j] = a[i, j] * b[i, j];
                }
            }
            return returnmatrix;
        }

        private double sum_fn(Matrix<double> mat)
        {
            double sum = 0;
            for (int i = 0; i < mat.RowCount; i++)
            {
                for (int j = 0; j < mat.ColumnCount; j++)
                {
                    sum = sum + mat[i, j];
                }
            }

            return sum;
        }



        /// <summary> Takes specified data values and reinserts them back into the scaled predicted data for ease of calculation.</summary>
        /// <param name = "data">the scaled predicted data</param>
        /// <param name = "cols">which columns in the data matrix should the specified_data be placed at</param>
        /// <param name = "specified_data">the data that user will specify for calculation of out of sample predictions with updated data</param>
        /// <returns>Returns the scaled predicted data with the inserted specified data</returns> 
        public Matrix<double> Combine_specified_data_ofs(Matrix<double> data, int[] cols, Matrix<double> specified_data)
        {
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                // Here specified_data is a full-width output row, so it is read at the same index
                // cols[i] it is written to. data is changed in place and also returned.
                data[0, cols[i]] = specified_data[0, cols[i]];
            }

            return data;
        }


        private Matrix<double> Predict_with_neural_net_scenario_analysis(string act_fn, int horizon, List<NeuralNetwork> nnet_list, int lag, int t, int data_len, int type, out double MSE, int q2, Matrix<double> input, int[] cols, Matrix<double> output = null)
        {//since this model is simply making predictions of what value a single neural network will output, we dont need to consider the other activation function and other outputs of nets
         //since there are no other nets techincally, there is just one and by choosing the last entry in hidden layers and grabbing activation function we can predict
         //this assumes you picked the 2-node final layer to predict output values (which should be default anyway)
         //get the algebraic computations from hidden_layers structure, translate them to matrices, and that should decide the output

            //create this loop to help identify what variables have been cut out, and shift where the inputted variable should go accordingly
            cols = (int[])cols.Clone();             //shift a copy, so the caller's array is left as given
            // Each constant column before cols[j] was removed from the training data, so it moves
            // cols[j] one place left. Example: 5 columns with column 1 constant turn cols { 3 }
            // into { 2 }, while cols { 0 } stays 0.
            int[] cols_shift = new int[cols.GetLength(0)];
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                cols_shift[i] = 0;
            }

            for (int i = 0; i < global_same_value_array.GetLength(0); i++)
            {
                if (global_same_value_array[i] == true)
                {
                    for (int j = 0; j < cols.GetLength(0); j++)
                    {
                        if (i < cols[j])
                        {
                            cols_shift[j] = cols_shift[j] + 1;
                        }
                    }
                }
            }

            for (int i = 0; i < cols.GetLength(0); i++)
            {
                cols[i] = cols[i] - cols_shift[i];
            }


            // The width of one lag block: data columns plus trend plus dummies.
            int num_inputs = (int)((double)input.ColumnCount / (double)lag);
            // Only the data columns are predicted. Trend and dummies are rebuilt each step
            // instead.
            int num_outputs = (int)((double)input.ColumnCount / (double)lag) - t - q2;
            Matrix<double> output_matrix = Matrix<double>.Build.Dense(horizon, num_outputs);
            Matrix<double> x_matrix = Matrix<double>.Build.Dense(1, num_inputs);

            // Built over 1..data_len, the same range the trend column was scaled over before the
            // 3000-row cut.
            Vector<double> trend_vector = Vector<double>.Build.Dense(data_len, (i => i + 1));

            double count = 0;
            for (int i = 0; i < horizon; i++)
            {
                if (i == 0)
                {
                    x_matrix = input.SubMatrix(0, 1, 0, input.ColumnCount);
                }
                else
                {
                    if (lag > 1)
                    {
                        // Drops the oldest block (the first num_inputs columns) and appends the
                        // latest prediction as the newest block. The trend value and dummies
                        // appended below bring the row back to lag * num_inputs columns. Example:
                        // lag 3, num_inputs 5 keeps columns 5..14 and adds 5 new ones.
                        x_matrix = x_matrix.SubMatrix(0, 1, num_inputs, num_inputs * (lag - 1)).Append(output_matrix.SubMatrix(i - 1, 1, 0, num_outputs));
                    }
                    else
                    {
                        x_matrix = output_matrix.SubMatrix(i - 1, 1, 0, num_outputs);
                    }
                    count = count + 1;
                    if (t > 0)
                    {
                        // Predicting row r = n_ofs + count means the newest block is data row r -
                        // 1. The trend column was built as row index + 1, so that row's trend
                        // value is exactly n_ofs + count.
                        var trend_value = (n_ofs + count);
                        Matrix<double> scaled_var = trend_scale(trend_vector, type, trend_value);
                        x_matrix = x_matrix.Append(scaled_var);
                    }
                    if (q2 > 0)
                    {
                        // Equals (last_number - 1) mod (q2 + 1), the dummy row SeasonDummy_gen
                        // gives data row n_ofs + count - 1. A remainder of 0 maps to row q2, the
                        // all-zero baseline row. Example: q2 3, starter 1, n_ofs 10, count 1 gives
                        // 11 mod 4 = 3, so row 2, which is also the row for data row 10.
                        int last_number = n_ofs + (int)count + global_starter - 1;
                        int seasonpos;

                        Math.DivRem(last_number, q2 + 1, out seasonpos);

                        if (seasonpos == 0)
                        {
                            seasonpos = q2;
                        }
                        else
                        {
                            seasonpos = seasonpos - 1;
                        }
                        Matrix<double> season_dummy_matrix = Matrix<double>.Build.DenseIdentity(q2 + 1);
                        season_dummy_matrix = season_dummy_matrix.RemoveColumn(q2);
                        Matrix<double> scaled_season_dummy_matrix = (season_dummy_matrix.Row(seasonpos).ToRowMatrix());
                        x_matrix = x_matrix.Append(scaled_season_dummy_matrix);
                    }
                }
                if (i == 0)
                {
                    Matrix<double> scenario_analysis_output = nnet_list[0].Predict(x_matrix, null);
                    // Only the first step uses a real input row. Later steps feed back
                    // predictions, with the cols columns pinned to the actual held-out values from
                    // row i of output.
                    output_matrix = Combine_specified_data_ofs(scenario_analysis_output, cols, output.SubMatrix(i, 1, 0, output.ColumnCount));
                }
                else 
                {
                    Matrix<double> scenario_analysis_output = nnet_list[0].Predict(x_matrix, null);
                    output_matrix = output_matrix.Stack(Combine_specified_data_ofs(scenario_analysis_output, cols, output.SubMatrix(i, 1, 0, output.ColumnCount)));
                }
            }
            MSE = 0;

            if (n_ofs > 0)
            {
                // K of -1 means every column is scored. Otherwise only the first K columns, in the
                // original column numbering, are scored.
                if (K != -1)
                {
                    unscaled_output_global = new DenseMatrix(1, 1);
                    unscaled_predictions = new DenseMatrix(1, 1);

                    reverse_scale(output, global_scaledminmax, out unscaled_output_global);
                    reverse_scale(output_matrix, global_scaledminmax, out unscaled_predictions);

                    // Constant columns are recombined before comparing, so K counts original
                    // columns. Recombined constant columns are equal on both sides and add 0 to
                    // the error.
                    unscaled_predictions = Recombine_Output(unscaled_predictions);

                    unscaled_output_global = Recombine_Output(unscaled_output_global);

                    Matrix<double> just_differences = (unscaled_predictions.SubMatrix(0, unscaled_predictions.RowCount, 0, K) - unscaled_output_global.SubMatrix(0, unscaled_output_global.RowCount, 0, K));
                    OutofSampleCorr = correlation_fn(unscaled_predictions.SubMatrix(0, unscaled_predictions.RowCount, 0, K), unscaled_output_global.SubMatrix(0, unscaled_output_global.RowCount, 0, K));
                    for (int i = 0; i < just_differences.ColumnCount; i++)
                    {
                        // A column's difference vector times itself is that column's sum of
                        // squared errors.
                        MSE = MSE + ((just_differences.SubMatrix(0, just_differences.RowCount, i, 1).Transpose().Multiply(just_differences.SubMatrix(0, just_differences.RowCount, i, 1)))[0,0]);
                    }

                    // Example: one scored column with differences 1 and 3 gives (1 + 9) / (2 * 1)
                    // = 5.
                    MSE = MSE / (unscaled_output_global.RowCount * K);
                    OutofSampleMSE = MSE;
                }
                else
                {
                    unscaled_output_global = new DenseMatrix(1, 1);
                    unscaled_predictions = new DenseMatrix(1, 1);

                    reverse_scale(output, global_scaledminmax, out unscaled_output_global);
                    reverse_scale(output_matrix, global_scaledminmax, out unscaled_predictions);

                    unscaled_predictions = Recombine_Output(unscaled_predictions);

                    unscaled_output_global = Recombine_Output(unscaled_output_global);

                    Matrix<double> just_differences = (unscaled_predictions - unscaled_output_global);
                    OutofSampleCorr = correlation_fn(unscaled_predictions, unscaled_output_global);
                    for (int i = 0; i < just_differences.ColumnCount; i++)
                    {
                        MSE = MSE + ((just_differences.SubMatrix(0, just_differences.RowCount, i, 1).Transpose().Multiply(just_differences.SubMatrix(0, just_differences.RowCount, i, 1)))[0, 0]);
                    }

                    // The mean squared error over every recombined entry. The correlation above
                    // pools the same entries.
                    MSE = MSE / (unscaled_output_global.RowCount * unscaled_output_global.ColumnCount);
                    OutofSampleMSE = MSE;
                }
            }

            return output_matrix;
        }


        private Matrix<double> Predict_with_neural_net(string act_fn, int horizon, List<NeuralNetwork> nnet_list, int lag, int t, int data_len, int type, out double MSE, int q2, Matrix<double> input, Matrix<double> output = null)
        {//since this model is simply making predictions of what value a single neural network will output, we dont need to consider the other activation function and other outputs of nets
         //since there are no other nets techincally, there is just one and by choosing the last entry in hidden layers and grabbing activation function we can predict
         //this assumes you picked the 2-node final layer to predict output values (which should be default anyway)
         //get the algebraic computations from hidden_layers structure, translate them to matrices, and that should decide the output

            int num_inputs = (int)((double)input.ColumnCount / (double)lag);
            // The same layout rule as the scenario version: one block holds num_inputs columns, of
            // which the first num_outputs are data.
            int num_outputs = (int)((double)input.ColumnCount / (double)lag) - t - q2;
            Matrix<double> output_matrix = Matrix<double>.Build.Dense(horizon, num_outputs);
            Matrix<double> x_matrix = Matrix<double>.Build.Dense(1, num_inputs);

            Vector<double> trend_vector = Vector<double>.Build.Dense(data_len, (i => i + 1));

            double count = 0;
            for (int i = 0; i < horizon; i++)
            {
                if (i == 0)
                {
                    x_matrix = input.SubMatrix(0, 1, 0, input.ColumnCount);
                }
                else
                {
                    if (lag > 1)
                    {
                        x_matrix = x_matrix.SubMatrix(0, 1, num_inputs, num_inputs * (lag - 1)).Append(output_matrix.SubMatrix(i - 1, 1, 0, num_outputs));
                    }
                    else
                    {
                        x_matrix = output_matrix.SubMatrix(i - 1, 1, 0, num_outputs);
                    }
                    count = count + 1;
                    if (t > 0)
                    {
                        // Same rule as the scenario version: the newest block is data row n_ofs +
                        // count - 1, whose trend value is n_ofs + count.
                        var trend_value = (n_ofs + count);
                        Matrix<double> scaled_var = trend_scale(trend_vector, type, trend_value);
                        x_matrix = x_matrix.Append(scaled_var);
                    }
                    if (q2 > 0)
                    {
                        // Gives (last_number - 1) mod (q2 + 1), the same dummy row SeasonDummy_gen
                        // assigns to data row n_ofs + count - 1.
                        int last_number = n_ofs + (int)count + global_starter - 1;
                        int seasonpos;

                         Math.DivRem(last_number, q2 + 1, out seasonpos);

                        if (seasonpos == 0)
                        {
                            seasonpos = q2;
                        }
                        else
                        {
                            seasonpos = seasonpos - 1;
                        }
                        Matrix<double> season_dummy_matrix = Matrix<double>.Build.DenseIdentity(q2 + 1);
                        season_dummy_matrix = season_dummy_matrix.RemoveColumn(q2);
                        Matrix<double> scaled_season_dummy_matrix = (season_dummy_matrix.Row(seasonpos).ToRowMatrix());
                        x_matrix = x_matrix.Append(scaled_season_dummy_matrix);
                    }
                }
                if (i == 0)
                {
                    // Only the first step uses the given input row. Every later step runs on
                    // fed-back predictions, so errors compound across the held-out rows.
                    output_matrix = nnet_list[0].Predict(x_matrix, null);
                }
                else
                {
                    output_matrix = output_matrix.Stack(nnet_list[0].Predict(x_matrix, null));
                }
            }

            MSE = 0;

            if (n_ofs > 0)
            {
                if (K != -1)
                {
                    unscaled_output_global = new DenseMatrix(1, 1);
                    unscaled_predictions = new DenseMatrix(1, 1);

                    // Inputs and predictions are unscaled with the full-data parameters, then
                    // recombined, before any error is measured.
                    reverse_scale(output, global_scaledminmax, out unscaled_output_global);
                    reverse_scale(output_matrix, global_scaledminmax, out unscaled_predictions);

                    unscaled_predictions = Recombine_Output(unscaled_predictions);

                    unscaled_output_global = Recombine_Output(unscaled_output_global);

                    Matrix<double> just_differences = (unscaled_predictions.SubMatrix(0, unscaled_predictions.RowCount, 0, K) - unscaled_output_global.SubMatrix(0, unscaled_output_global.RowCount, 0, K));
                    OutofSampleCorr = correlation_fn(unscaled_predictions.SubMatrix(0, unscaled_predictions.RowCount, 0, K), unscaled_output_global.SubMatrix(0, unscaled_output_global.RowCount, 0, K));
                    for (int i = 0; i < just_differences.ColumnCount; i++)
                    {
                        MSE = MSE + ((just_differences.SubMatrix(0, just_differences.RowCount, i, 1).Transpose().Multiply(just_differences.SubMatrix(0, just_differences.RowCount, i, 1)))[0, 0]);
                    }

                    MSE = MSE / (unscaled_output_global.RowCount * K);
                    OutofSampleMSE = MSE;
                }
                else
                {
                    unscaled_output_global = new DenseMatrix(1, 1);
                    unscaled_predictions = new DenseMatrix(1, 1);

                    reverse_scale(output, global_scaledminmax, out unscaled_output_global);
                    reverse_scale(output_matrix, global_scaledminmax, out unscaled_predictions);

                    unscaled_predictions = Recombine_Output(unscaled_predictions);

                    unscaled_output_global = Recombine_Output(unscaled_output_global);

                    Matrix<double> just_differences = (unscaled_predictions - unscaled_output_global);
                    OutofSampleCorr = correlation_fn(unscaled_predictions, unscaled_output_global);
                    for (int i = 0; i < just_differences.ColumnCount; i++)
                    {
                        MSE = MSE + ((just_differences.SubMatrix(0, just_differences.RowCount, i, 1).Transpose().Multiply(just_differences.SubMatrix(0, just_differences.RowCount, i, 1)))[0, 0]);
                    }

                    MSE = MSE / (unscaled_output_global.RowCount * unscaled_output_global.ColumnCount);
                    OutofSampleMSE = MSE;
                }
            }

            return output_matrix;
        }

        /// <summary> Takes specified data values and reinserts them back into the scaled predicted data for ease of calculation.</summary>
        /// <param name = "data">the scaled predicted data</param>
        /// <param name = "cols">which columns in the data matrix should the specified_data be placed at</param>
        /// <param name = "specified_data">the data that user will specify for calculation of out of sample predictions with updated data</param>
        /// <returns>Returns the scaled predicted data with the inserted specified data</returns> 
        public Matrix<double> Combine_specified_data(Matrix<double> data, int[] cols, Matrix<double> specified_data)
        {
            // Column i of the one-row specified_data goes to position cols[i]. Here specified_data
            // holds only the pinned columns in cols order, unlike Combine_specified_data_ofs. data
            // is changed in place and also returned.
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                //MATH.NET NOTATION: Matrix[row, column] = Value
                data[0, cols[i]] = specified_data[0, i];
            }

            return data;
        }

        /// <summary> Obtains out of sample forecast values when model is post neural network model. Gets the values that user was interested in </summary>
        /// <param name = "horizon">the forecast horizon</param>
        /// <param name = "cols">the columns in the original data matrix that the user would like to specify a value for</param>
        /// <param name = "specified_data">a matrix with 1 row that the user will put the out of sample data into for values in the corresponding columns. Also could use an array, but for dimension consistency we use a matrix since only 1 row long</param>
        /// <returns>re-composed matrix with unscaled forecast </returns>
        public Matrix<double> ForecastAhead_scenario(int horizon, int[] cols, Matrix<double> specified_data)
        {
            if (horizon < 1)
            {
                throw new ApplicationException(string.Format("Forecast horizon must greater than or equal to 1"));
            }
            //create this loop to help identify what variables have been cut out, and shift where the inputted variable should go accordingly
            cols = (int[])cols.Clone();             //shift a copy, so the caller's array is left as given
            int[] cols_shift = new int[cols.GetLength(0)];
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                cols_shift[i] = 0;
            }

            for (int i = 0; i < global_same_value_array.GetLength(0); i++)
            {
                if (global_same_value_array[i] == true)
                {
                    for (int j = 0; j < cols.GetLength(0); j++)
                    {
                        if (i < cols[j])
                        {
                            cols_shift[j] = cols_shift[j] + 1;
                        }
                    }
                }
            }

            for (int i = 0; i < cols.GetLength(0); i++)
            {
                cols[i] = cols[i] - cols_shift[i];
            }

            /*Unfortunately there is no way around scaling the data again. I have weighed alternatives, such as storing info
             * from the train/tune data and also the full training data, but storage facilities become extremely complicated 
             * for such a task, and would take a major restructuring of the problem, and also causes increased probability
             * of fault. Recalculating the min and max values from scratch and applying scaling twice with relativly insignificant
             * performance hit seems to be the safest way.
             */
            Matrix<double> scaled_specified_data = new DenseMatrix(specified_data.RowCount, specified_data.ColumnCount);
            // cols has already been shifted to varying-column positions, which is how
            // global_scaledminmax is indexed. Pinned values are therefore scaled with the same min
            // and max as their columns were in training.
            scale_scenario(specified_data, out scaled_specified_data, global_scaledminmax, cols);
            // scaled_prediction_input is the single row built from the last global_lag rows, so
            // the first step forecasts the row after the data.
            int num_inputs = (int)((double)scaled_prediction_input.ColumnCount / (double)global_lag);
            int num_outputs = (int)((double)scaled_prediction_input.ColumnCount / (double)global_lag) - global_t - global_q2;
            int number_out_of_sample = scaled_prediction_input.RowCount;
            Matrix<double> output_matrix = Matrix<double>.Build.Dense(horizon, num_outputs);
            Matrix<double> x_matrix = Matrix<double>.Build.Dense(1, num_inputs);
            Vector<double> trend_vector = Vector<double>.Build.Dense(global_data_len, (i => i + 1));

            double count = 0;
            for (int i = 0; i < horizon; i++)
            {
                if (i == 0)
                {
                    x_matrix = scaled_prediction_input.SubMatrix(0, 1, 0, scaled_prediction_input.ColumnCount);
                }
                else if (i < number_out_of_sample)
                {
                    x_matrix = scaled_prediction_input.SubMatrix(i, 1, 0, scaled_prediction_input.ColumnCount);
                }
                else
                {
                    if (global_lag > 1)
                    {
                        x_matrix = x_matrix.SubMatrix(0, 1, num_inputs, num_inputs * (global_lag - 1)).Append(output_matrix.SubMatrix(i - 1, 1, 0, num_outputs));
                    }
                    else
                    {
                        x_matrix = output_matrix.SubMatrix(i - 1, 1, 0, num_outputs);
                    }
                    count = count + 1;
                    if (global_t > 0)
                    {
                        var trend_value = (global_data_len + count);
                        Matrix<double> scaled_var = trend_scale(trend_vector, global_scaletype, trend_value);
                        x_matrix = x_matrix.Append(scaled_var);
                    }
                    if (global_q2 > 0)
                    {
                        int last_number = global_data_len + (int)count + global_starter - 1;
                        int seasonpos;

                        Math.DivRem(last_number, global_q2 + 1, out seasonpos);

                        if (seasonpos == 0)
                        {
                            seasonpos = global_q2;
                        }
                        else
                        {
                            seasonpos = seasonpos - 1;
                        }
                        Matrix<double> season_dummy_matrix = Matrix<double>.Build.DenseIdentity(global_q2 + 1);
                        season_dummy_matrix = season_dummy_matrix.RemoveColumn(global_q2);
                        Matrix<double> scaled_season_dummy_matrix = (season_dummy_matrix.Row(seasonpos).ToRowMatrix());
                        x_matrix = x_matrix.Append(scaled_season_dummy_matrix);
                    }
                }
                if (i == 0)
                {
                    Matrix<double> scenario_analysis_output = trained_nnets[0].Predict(x_matrix, null);
                    // The pinned values overwrite the prediction before it is fed back, so later
                    // steps see the specified values rather than the network's own guess for those
                    // columns.
                    output_matrix = Combine_specified_data(scenario_analysis_output, cols, scaled_specified_data.SubMatrix(i, 1, 0, scaled_specified_data.ColumnCount));
                }
                else 
                {
                    Matrix<double> scenario_analysis_output = trained_nnets[0].Predict(x_matrix, null);
                    // Step i uses row i of specified_data. Steps past its last row keep reusing
                    // the last row, so a one-row specified_data pins the same values over the
                    // whole horizon.
                    output_matrix = output_matrix.Stack(Combine_specified_data(scenario_analysis_output, cols, scaled_specified_data.SubMatrix(Math.Min(i, scaled_specified_data.RowCount - 1), 1, 0, scaled_specified_data.ColumnCount)));
                }
            }
            //code used for obtaining forecasts 
            Matrix<double> unscaled_forecast_values;
            // output_matrix stays scaled up to here. The pinned values were scaled by
            // scale_scenario with the same min and max, so under type 2 they come back as the
            // values specified.
            reverse_scale(output_matrix, global_scaledminmax, out unscaled_forecast_values);
            forecast_values = Recombine_Output(unscaled_forecast_values);

            return forecast_values;
        }

        /// <summary> Obtains out of sample forecast values when model is post neural network model </summary>
        /// <param name = "horizon">the forecast horizon</param>
        /// <returns>re-composed matrix with unscaled forecast </returns>
        public Matrix<double> ForecastAhead(int horizon)
        {
            /*WHAT I HAVE LEARNED: THIS WORKS AS IS FOR FORECASTING
             * WHEN PREDICTING, NEED TO ENTER VALUES IN FOR ANY COVARIATES THAT ARE IN THE x MATRIX AUTOMATICALLY
             * 
             */

            if (horizon < 1)
            {
                throw new ApplicationException(string.Format("Forecast horizon must greater than or equal to 1"));
            }
            int num_inputs = (int)((double)scaled_prediction_input.ColumnCount / (double)global_lag);
            int num_outputs = (int)((double)scaled_prediction_input.ColumnCount / (double)global_lag) - global_t - global_q2;
            int number_out_of_sample = scaled_prediction_input.RowCount;
            Matrix<double> output_matrix = Matrix<double>.Build.Dense(horizon, num_outputs);
            Matrix<double> x_matrix = Matrix<double>.Build.Dense(1, num_inputs);
            Vector<double> trend_vector = Vector<double>.Build.Dense(global_data_len, (i => i + 1));

            double count = 0;
            for (int i = 0; i < horizon; i++)
            {
                if (i == 0)
                {
                    x_matrix = scaled_prediction_input.SubMatrix(0, 1, 0, scaled_prediction_input.ColumnCount);
                }
                else if (i < number_out_of_sample)
                {
                    x_matrix = scaled_prediction_input.SubMatrix(i, 1, 0, scaled_prediction_input.ColumnCount);
                }
                else
                {
                    if (global_lag > 1)
                    {
                        x_matrix = x_matrix.SubMatrix(0, 1, num_inputs, num_inputs * (global_lag - 1)).Append(output_matrix.SubMatrix(i - 1, 1, 0, num_outputs));
                    }
                    else
                    {
                        x_matrix = output_matrix.SubMatrix(i - 1, 1, 0, num_outputs);
                    }
                    count = count + 1;
                    if (global_t > 0)
                    {
                        // The forecast of row data_len + count - 1 (zero-based) uses data row
                        // data_len + count - 1 as its newest block. That row's trend value is
                        // data_len + count, one past the last trend value seen in training when
                        // count is 1.
                        var trend_value = (global_data_len + count);
                        Matrix<double> scaled_var = trend_scale(trend_vector, global_scaletype, trend_value);
                        x_matrix = x_matrix.Append(scaled_var);
                    }
                    if (global_q2 > 0)
                    {
                        // Worked number: season 12 (global_q2 11), starter 1, data_len 24, count 1
                        // gives 25 mod 12 = 1, so dummy row 0. That is the row SeasonDummy_gen
                        // gives data row 24.
                        int last_number = global_data_len + (int)count + global_starter - 1;
                        int seasonpos;

                        Math.DivRem(last_number, global_q2 + 1, out seasonpos);

                        if (seasonpos == 0)
                        {
                            seasonpos = global_q2;
                        }
                        else
                        {
                            seasonpos = seasonpos - 1;
                        }
                        Matrix<double> season_dummy_matrix = Matrix<double>.Build.DenseIdentity(global_q2 + 1);
                        season_dummy_matrix = season_dummy_matrix.RemoveColumn(global_q2);
                        Matrix<double> scaled_season_dummy_matrix = (season_dummy_matrix.Row(seasonpos).ToRowMatrix());
                        x_matrix = x_matrix.Append(scaled_season_dummy_matrix);
                    }
                }
                if (i == 0)
                {
                    output_matrix = trained_nnets[0].Predict(x_matrix, null);
                }
                else
                {
                    output_matrix = output_matrix.Stack(trained_nnets[0].Predict(x_matrix, null));
                }
            }
            //code used for obtaining forecasts
            Matrix<double> unscaled_forecast_values;
            reverse_scale(output_matrix, global_scaledminmax, out unscaled_forecast_values);
            // Constant columns are put back so the forecast has the original column count and
            // order.
            forecast_values = Recombine_Output(unscaled_forecast_values);
            
            return forecast_values;
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        public ComputeNeuralNet(Matrix<double> data)
        {
            // -1 asks Build_neural_net_inputs to pick the lag from the column count. { -1, -1 }
            // gives two hidden layers of the default size.
            global_lag = -1;
            // Starts true because training only ever clears it.
            convergence_flag = true;
            int[] node_array = { -1, -1};
            n_ofs = 0;
            // -1 scores every column in the held-out error.
            K = -1;

            // "none" adds no trend, seasonal 1 adds no dummies, and starter 1 is the first cycle
            // position.
            ComputeNeuralNet_from_wrapper(data, node_array, "sigmoid", "none", 1, 1, null);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, int num_out_of_sample, int[] cols = null)
        {
            global_lag = -1;
            convergence_flag = true;
            int[] node_array = { -1, -1};
            n_ofs = num_out_of_sample;
            K = -1;

            ComputeNeuralNet_from_wrapper(data, node_array, "sigmoid", "none", 1, 1, cols);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, int num_out_of_sample, int K_from_outside, int[] cols = null)
        {
            global_lag = -1;
            convergence_flag = true;
            int[] node_array = { -1, -1 };
            n_ofs = num_out_of_sample;
            K = K_from_outside;

            ComputeNeuralNet_from_wrapper(data, node_array, "sigmoid", "none", 1, 1, cols);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "activation_fn">the type of activation function used for all but the final layer. Final layer is currently required to be linear</param>
        /// <param name = "node_array">an num_layers size array with number of nodes at each layer. Number of nodes at a layer should almost always be at least as big as data size for that layer</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "lag">the lag length that should be used in the neural network</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, string activation_fn, int[] node_array, int num_out_of_sample, int lag, int[] cols = null)
        {
            // An explicit lag skips the automatic choice, which only runs while global_lag is -1.
            global_lag = lag;
            convergence_flag = true;
            n_ofs = num_out_of_sample;
            K = -1;

            ComputeNeuralNet_from_wrapper(data, node_array, activation_fn, "none", 1, 1, cols);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "activation_fn">the type of activation function used for all but the final layer. Final layer is currently required to be linear</param>
        /// <param name = "node_array">an num_layers size array with number of nodes at each layer. Number of nodes at a layer should almost always be at least as big as data size for that layer</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "lag">the lag length that should be used in the neural network</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, string activation_fn, int[] node_array, int num_out_of_sample, int lag, int K_from_outside, int[] cols = null)
        {
            global_lag = lag;
            convergence_flag = true;
            n_ofs = num_out_of_sample;
            K = K_from_outside;

            ComputeNeuralNet_from_wrapper(data, node_array, activation_fn, "none", 1, 1, cols);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "activation_fn">the type of activation function used for all but the final layer. Final layer is currently required to be linear</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "lag">the lag length that should be used in the neural network</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, string activation_fn, int num_out_of_sample, int lag, int[] cols = null)
        {
            global_lag = lag;
            convergence_flag = true;
            n_ofs = num_out_of_sample;
            int[] node_array = {-1, -1};
            K = -1;

            ComputeNeuralNet_from_wrapper(data, node_array, activation_fn, "none", 1, 1, cols);
        }

        /// <summary> Computes tms factor calculations with one line by using defaults for out sample variables, and other core variables</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "activation_fn">the type of activation function used for all but the final layer. Final layer is currently required to be linear</param>
        /// <param name = "num_out_of_sample">the row index at which the out of sample observations, taken from data for tuning and stopping, start (0 for none)</param>
        /// <param name = "lag">the lag length that should be used in the neural network</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public ComputeNeuralNet(Matrix<double> data, string activation_fn, int num_out_of_sample, int lag, int K_from_outside, int[] cols = null)
        {
            global_lag = lag;
            convergence_flag = true;
            n_ofs = num_out_of_sample;
            int[] node_array = { -1, -1 };
            K = K_from_outside;

            ComputeNeuralNet_from_wrapper(data, node_array, activation_fn, "none", 1, 1, cols);
        }



        /// <summary> Computes the full fit: the hold-out forecast, if any, then the network trained on all rows</summary>
        /// <param name = "data">the full data either scaled or unscaled</param>
        /// <param name = "node_array">a num_layers size array with number of nodes at each layer. Number of nodes at a layer should almost always be at least as big as data size for that layer</param>
        /// <param name = "act_fn">the type of activation function used for all but the final layer. Final layer is currently required to be linear</param>
        /// <param name = "type">"trend" to add a time trend to use as a covariate; seasonal dummies are set by seasonal</param>
        /// <param name = "seasonal">int that specifies the seasonality of the time series. If the value is 1, deterministic seasonal dummies are not included. If value is 2 or greater, deterministic dummies will be added.</param>
        /// <param name = "starter">the time the time sereis starts at</param>
        /// <param name = "cols">the columns for scenario analysis, if not specified, will not run scenario analysis. Scenario analysis test's a specified value to see what kind of effect it has in the neural network.</param>
        public void ComputeNeuralNet_from_wrapper(Matrix<double> data, int[] node_array, string act_fn, string type, int seasonal, int starter, int[] cols = null)
        {            
            Matrix<double> scaledminmax;
            // Fixed at 2, which scale_scenario's [0, 1] mapping assumes.
            int scaletype = 2;
            global_scaletype = scaletype;
            int[] nodes;

            Matrix<double> scaled_preds;
            int q2, t;
            Matrix<double> train_input, train_output, tune_input, tune_output, full_train_input, full_train_output, full_test_input;
            bool[] samevalues;
            double[] same_values;
            bool same_flag = Build_neural_net_inputs(data, scaletype, node_array, type, starter, out q2, out t, out scaledminmax, out nodes,
                                                            out train_input, out train_output, out tune_input, out tune_output, out full_train_input,
                                                            out full_train_output, out full_test_input, out samevalues, out same_values, seasonal);
            // Stored before any prediction, because the prediction and recombination methods read
            // global_scaledminmax, global_same_value_array, global_same_values and global_starter.
            global_same_value_array = samevalues;
            global_same_values = same_values;
            global_same_flag = same_flag;
            global_scaledminmax = scaledminmax;                                             //used for scenario analysis
            global_t = t;
            global_q2 = q2;
            global_starter = starter;
            scaled_prediction_input = full_test_input;
            int data_len = data.RowCount;
            global_data_len = data_len;
            //train nnet
            List<NeuralNetwork> trained_neural_networks;
            if (n_ofs > 0)
            {
                // This network sees only the training rows and is kept local. It serves only
                // OutofSampleMSE and OutofSampleCorr, and the forecast methods use the full-data
                // network from the later call.
                Matrix<double> scaled_preds_no_use = Run_Neural_Net(nodes, train_input, train_output, act_fn, scaledminmax, out trained_neural_networks);
                // Equals data rows minus n_ofs, one row per held-out observation.
                int number_out_of_sample = tune_input.RowCount;

                


                //implementing out of sample forecast here, since assuming that a user would not want to predict, change the inputs, and then restart training the model each time
                if (cols != null)
                {
                    // OutofSampleMSE is the out target, so it receives the same value the method
                    // also writes into the field.
                    scaled_preds = Predict_with_neural_net_scenario_analysis(act_fn, number_out_of_sample, trained_neural_networks, global_lag, t, data_len, scaletype, out OutofSampleMSE, q2, tune_input, cols, tune_output);
                }
                else
                {
                    scaled_preds = Predict_with_neural_net(act_fn, number_out_of_sample, trained_neural_networks, global_lag, t, data_len, scaletype, out OutofSampleMSE, q2, tune_input, tune_output);
                }
            }

            // Retrained on every row, and the result is stored in trained_nnets for ForecastAhead
            // and ForecastAhead_scenario.
            Matrix<double> scaled_fitted_values = Run_Neural_Net(nodes, full_train_input, full_train_output, act_fn, scaledminmax, out trained_nnets);
            //code used for obtaining fitter
            Matrix<double> unscaled_fitted_values;
            reverse_scale(scaled_fitted_values, scaledminmax, out unscaled_fitted_values);
            fitted_values = Recombine_Output(unscaled_fitted_values);
            //training error of the fitted values against the rows of data that they fit
            Matrix<double> fit_differences = fitted_values - data.SubMatrix(data.RowCount - fitted_values.RowCount, fitted_values.RowCount, 0, data.ColumnCount);
            // Per-column mean of squared errors in original units. Recombined constant columns
            // contribute 0. total_MSE is the plain average over columns.
            single_MSE = fit_differences.PointwisePower(2).ColumnSums() / fit_differences.RowCount;
            total_MSE = single_MSE.Average();
        }
    }
}
