using System;
using System.Collections.Generic;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Storage;
using MathNet.Numerics.LinearAlgebra.Solvers;

namespace BPNN
{
    // This class defines a neural network object that can be trained on a data set using RPROP+

    public class NeuralNetwork
    // Fields: nr. of layers, number of nodes in each layer, weights, matrices storing activations and neuron gradients, current training error
    {
        int M; // number of layers
        int Q; // number of data rows
        int R; // number of output cols
        int N; // number of weights
        public int activationFnNum; // int defining which activation function should be used: 1 => logsig, 2 => linear, 3 => gaussian, 4 => tanh

        public double current_error; // current training error

        public double current_threshold; // Threshold on the partial derivative of the error function - Calculated using calc_gradient function

        double lr_plus; // Learning_rate increase factor
        double lr_minus; // Learning_rate decrease factor
        double lr_limit_max; // Maximal learning_rate
        double lr_limit_min; // Minimal learning_rate

        // All matrix and vectors containing data are defined with data as rows of observations and columns of variables
        Matrix<double> input_data; // Input matrix containing input_data trained on
        Matrix<double> output_data; // Output matrix containing the dependant variables of each row from input_matrix
        List<Matrix<double>> a; // List of matrices containing mxn size matrices where n = number of imput + output variables and m = number of input observations
        List<Matrix<double>> n; // List of matrices containing activation function outputs
        List<Matrix<double>> weights; // List containing mxn matrices where m = number og neurons in layer x + 1 (bias node) and n = number of neurons in layer x (multiple if training for a network)
        public Matrix<double> final_outputs; // Output matrix containing network calculated dependant variables from input_matrix
        int[] num_nodes; // List containing the number of nodes for each layer such that if the network is 4x3x3x2 then num_nodes =[4,3,3,2]

        public double prediction_error; // sum of squares error used in prediction function
        List<Matrix<double>> neuron_deriv; // List of matrices containing matrices of neuron_gradients with the same size structure as the a array
        Matrix<double> error_mat; // matrix containing errors for forward pass
        Vector<double> gradients_vec; // vector containing the cost derivatives for each weight
        Vector<double> learningrate; // vector containing learningrates for each weight
        public Vector<double> weights_vec; // vector containing all weights
        Vector<double> gradients_old; // vector containing gradients from previous iteration

        Matrix<double> ones; // used in backwards_pass

        // This function calculates the derivative of the used activation function
        double deriv_fn(double x)
        {
            double y = 0;
            switch (activationFnNum)
            {
                case 1:
                    {
                        double temp_act_res = activation_fn(x);

                        y = temp_act_res * (1 - temp_act_res);
                        break;
                    }
                case 2:
                    {

                        y = 1;
                        break;
                    }
                case 3:
                    {

                        y = (-2.0 * x) * Math.Exp(-Math.Pow(x, 2.0));
                        break;
                    }
                case 4:
                    {

                        y = 1 - Math.Pow(activation_fn(x), 2.0);
                        break;
                    }
            }

            return y;
        }

        // This function calculates the value of activation functions
        double activation_fn(double x)
        {
            double y = 0;
            switch (activationFnNum)
            {
                case 1:
                    {
                        // For large negative x, Math.Exp gives infinity and the result is 0
                        // without an exception.
                        y = 1.0 / (1.0 + Math.Exp(-1.0 * x));
                        break;
                    }
                case 2:
                    {
                        y = x;
                        break;
                    }
                case 3:
                    {
                        y = Math.Exp(-Math.Pow(x, 2.0));
                        break;
                    }
                case 4:
                    {
                        // This is tanh(x) written through exp(-2x). For large negative x the
                        // result is -1 without an exception.
                        y = (2 / (1 + Math.Exp(-2 * x))) - 1;
                        break;
                    }
            }

            return y;
        }

        public double lin_deriv(double x)
        {
            return 1;
        }

        // significantly faster matrix multiplication for large matrices (when 1 or both dimensions bigger than 100 used)
        Matrix<double> Large_Matrix_Mult(Matrix<double> mat1, Matrix<double> mat2)
        {
            int partition_dimension = 100;
            int r1 = mat1.RowCount;
            int c1 = mat1.ColumnCount;
            int r2 = mat2.RowCount;
            int c2 = mat2.ColumnCount;

            int mat1_row_divisions = (int)Math.Floor((double)r1 / partition_dimension);
            int mat1_col_divisions = (int)Math.Floor((double)c1 / partition_dimension);
            int mat2_row_divisions = (int)Math.Floor((double)r2 / partition_dimension);
            int mat2_col_divisions = (int)Math.Floor((double)c2 / partition_dimension);

            // Rounds block counts up: 250 rows give Floor 2, then 3 blocks of 100, 100 and 50. The
            // Math.Min sizes below cut the last block short.
            if (mat1_row_divisions < ((double)r1 / partition_dimension)) { mat1_row_divisions++; }
            if (mat1_col_divisions < ((double)c1 / partition_dimension)) { mat1_col_divisions++; }
            if (mat2_row_divisions < ((double)r2 / partition_dimension)) { mat2_row_divisions++; }
            if (mat2_col_divisions < ((double)c2 / partition_dimension)) { mat2_col_divisions++; }

            Matrix<double> tmp_block;
            Matrix<double> tmp_col;

            tmp_block = new DenseMatrix(partition_dimension, partition_dimension); // appended block
            tmp_col = new DenseMatrix(partition_dimension, partition_dimension); // first loop column
            Matrix<double> res_mat = new DenseMatrix(partition_dimension, partition_dimension); // matrix of the block multiplications

            for (int cur_mat1_row_div = 0; cur_mat1_row_div < mat1_row_divisions; cur_mat1_row_div++) // get the correct sub_matrix by dividing up mat1 in lengths of partition_dimension
            {
                for (int cur_mat2_col_div = 0; cur_mat2_col_div < mat2_col_divisions; cur_mat2_col_div++)  // get the correct sub_matrix by dividing up mat2 in lengths of partition_dimension
                {
                    for (int cur_mat2_row_div = 0; cur_mat2_row_div < mat1_col_divisions; cur_mat2_row_div++) // multiply the relevant column from mat1 with the corresponding row from mat2 while partition_dimension is used as the division parameter
                    {
                        if (cur_mat2_row_div == 0)
                        {
                            tmp_block = mat1.SubMatrix(
                                    cur_mat1_row_div * partition_dimension,
                                    Math.Min(partition_dimension, r1 - (cur_mat1_row_div) * partition_dimension),
                                    cur_mat2_row_div * partition_dimension,
                                    Math.Min(partition_dimension, c1 - cur_mat2_row_div * partition_dimension))
                                * mat2.SubMatrix(
                                    cur_mat2_row_div * partition_dimension,
                                    Math.Min(partition_dimension, r2 - (cur_mat2_row_div) * partition_dimension),
                                    cur_mat2_col_div * partition_dimension,
                                    Math.Min(partition_dimension, c2 - cur_mat2_col_div * partition_dimension));
                        }
                        else
                        {
                            tmp_block += mat1.SubMatrix(
                                   cur_mat1_row_div * partition_dimension,
                                   Math.Min(partition_dimension, r1 - (cur_mat1_row_div) * partition_dimension),
                                   cur_mat2_row_div * partition_dimension,
                                   Math.Min(partition_dimension, c1 - cur_mat2_row_div * partition_dimension))
                               * mat2.SubMatrix(
                                   cur_mat2_row_div * partition_dimension,
                                   Math.Min(partition_dimension, r2 - (cur_mat2_row_div) * partition_dimension),
                                   cur_mat2_col_div * partition_dimension,
                                   Math.Min(partition_dimension, c2 - cur_mat2_col_div * partition_dimension));
                        }
                    }

                    // append the matrix blocks from the current dimension parameters to the columns
                    if (cur_mat2_col_div == 0)
                    {
                        tmp_col = tmp_block;
                    }
                    else
                    {
                        tmp_col = tmp_col.Append(tmp_block);
                    }
                }
                //append the columns to the right rows
                if (cur_mat1_row_div == 0)
                {
                    res_mat = tmp_col;
                }
                else
                {
                    res_mat = res_mat.Stack(tmp_col);
                }
            }

            return res_mat;
        }

        // This function performs a forward pass using the current weights
        public double Forward_pass()
        {
            // Loop through the hidden layers to determine output
            for (int i = 1; i < M; i++)
            {
                if (i == M - 1) // if in output layer perform matrix multiplication and no activation function 
                {
                    if (a[i - 1].RowCount > 100 || a[i - 1].ColumnCount > 100 || weights[i - 1].RowCount > 100 || weights[i - 1].ColumnCount > 100)
                    {
                        n[i] = Large_Matrix_Mult(a[i - 1], weights[i - 1].Transpose());
                    }
                    else
                    {
                        n[i] = a[i - 1] * weights[i - 1].Transpose();
                    }
                    
                    // The linear output has derivative 1 everywhere. neuron_deriv[i - 1] stores f'
                    // of layer i, one index behind n and a.
                    neuron_deriv[i - 1] = new DenseMatrix(n[i].RowCount, n[i].ColumnCount).Add(1);
                    a[i] = n[i];
                }
                else // if in hidden layer perform matrix multiplication and activation function
                {
                    if (a[i - 1].RowCount > 100 || a[i - 1].ColumnCount > 100 || weights[i - 1].RowCount > 100 || weights[i - 1].ColumnCount > 100)
                    {
                        n[i] = Large_Matrix_Mult(a[i - 1], weights[i - 1].Transpose());
                    }
                    else
                    {
                        n[i] = a[i - 1] * weights[i - 1].Transpose();
                    }
                    
                    a[i] = n[i].Map(c => activation_fn(c));
                    // Derivatives are taken from the pre-activation n[i], not from a[i], which is
                    // why deriv_fn recomputes the activation for sigmoid and tanh.
                    neuron_deriv[i - 1] = n[i].Map(c => deriv_fn(c));

                    // add biases
                    a[i] = ones.Append(a[i]);
                }
            }
            
            // substract data output form network output to get errors
            error_mat = a[M - 1] - output_data;

            Matrix<double> sq_error_mat = new DenseMatrix(error_mat.ColumnCount, error_mat.ColumnCount);
            if (error_mat.RowCount > 100 || error_mat.ColumnCount > 100)
            {
                sq_error_mat = Large_Matrix_Mult(error_mat.Transpose(), error_mat);
            }
            else
            {
                sq_error_mat = error_mat.Transpose() * error_mat;
            }
            // squared error
            double temp_sum = 0;
            // Only the diagonal of EᵀE is needed. Entry [i, i] is the squared error of output
            // column i summed over rows.
            for (int i = 0; i < R; i++)
            {
                temp_sum = temp_sum + 0.5 * sq_error_mat[i, i];
            }
            current_error = temp_sum / Q;
            final_outputs = a[M - 1];
            
            
            return temp_sum;
        }

        // This function calculates the gradients of the weights using the back propagation algorithm and stores them in a vector
        public void Calc_gradient()
        {
            // A temporary list to store the gradients for each column and layer of mult_res (which are stored for a network in a matrix) is initialized
            List<Matrix<double>> mult_res_list = new List<Matrix<double>>(weights.Count);
            // The List indexer only writes existing slots, so the list is padded with nulls before
            // the backward loop fills it from the last index down.
            for (int ctr = 0; ctr < weights.Count; ctr++)
            {
                mult_res_list.Add(null);
            }
            // since we are going backwards in the for-loop, the error derivatives of the output neurons (calculated in previous function) are needed
            Matrix<double> tmp_Neuron_gradients = error_mat;
            // backwards for-loop to calculate gradients
            for (int ctr = weights.Count - 1; ctr > -1; ctr--)
            {
                if (ctr == weights.Count - 1) // if last iteration calculate gradient for each weight in column of gradient matrix
                {
                    if (a[ctr].RowCount > 100 || a[ctr].ColumnCount > 100 || tmp_Neuron_gradients.RowCount > 100 || tmp_Neuron_gradients.ColumnCount > 100)
                    {
                        mult_res_list[ctr] = Large_Matrix_Mult(a[ctr].Transpose(), tmp_Neuron_gradients);
                    }
                    else
                    {
                        mult_res_list[ctr] = a[ctr].Transpose() * tmp_Neuron_gradients; // here cost_derivative = output - target, but it is calculated in the end of forward_pass
                    }
                }
                else // if not last iteration calculate gradient for each weight in column of gradient matrix 
                {
                    // use chain rule to calculate the derivatives of the neurons...
                    if (weights[ctr + 1].RowCount > 100 || weights[ctr + 1].ColumnCount > 100 || tmp_Neuron_gradients.RowCount > 100 || tmp_Neuron_gradients.ColumnCount > 100)
                    {
                        // Column 0 of each weight matrix holds the bias weights and is dropped
                        // here, because the bias input is the constant ones column and passes no
                        // gradient further back. neuron_deriv[ctr] holds f' of layer ctr+1, the
                        // layer that weights[ctr] feeds.
                        tmp_Neuron_gradients = neuron_deriv[ctr].PointwiseMultiply(
                            Large_Matrix_Mult(tmp_Neuron_gradients, weights[ctr + 1].SubMatrix(0, weights[ctr + 1].RowCount, 1, weights[ctr + 1].ColumnCount - 1)));
                    }
                    else
                    {
                        tmp_Neuron_gradients = neuron_deriv[ctr].PointwiseMultiply(
                            tmp_Neuron_gradients * weights[ctr + 1].SubMatrix(0, weights[ctr + 1].RowCount, 1, weights[ctr + 1].ColumnCount - 1));
                    }
                    // and calculate gradient for each weight in column of gradient matrix
                    if (a[ctr].RowCount > 100 || a[ctr].ColumnCount > 100 || tmp_Neuron_gradients.RowCount > 100 || tmp_Neuron_gradients.ColumnCount > 100)
                    {
                        mult_res_list[ctr] = Large_Matrix_Mult(a[ctr].Transpose(), tmp_Neuron_gradients);
                    }
                    else
                    {
                        mult_res_list[ctr] = a[ctr].Transpose() * tmp_Neuron_gradients;
                    }
                }

            }
            // insert gradients in vector
            int gradients_counter = 0;
            for (int ctr = 0; ctr < mult_res_list.Count; ctr++)
            {
                // mult_res_list[ctr] is a[ctr]ᵀ·delta, shaped (numNodes[ctr]+1) × numNodes[ctr+1],
                // the transpose of weights[ctr]. Reading it column by column gives the same
                // row-major order that the constructor and Change_weights use for weights_vec.
                // Both orders must change together. Example: a 3×5 weights[0] has a 5×3 gradient,
                // and gradient entry [c, r] lands at index r*5+c, the slot of weight [r, c].
                for (int ctr2 = 0; ctr2 < mult_res_list[ctr].ColumnCount; ctr2++)
                {
                    for (int ctr3 = 0; ctr3 < mult_res_list[ctr].RowCount; ctr3++)
                    {
                        gradients_vec[gradients_counter] = mult_res_list[ctr][ctr3, ctr2];
                        gradients_counter = gradients_counter + 1;
                    }
                }
            }
            // calculate current max gradient
            current_threshold = MathNet.Numerics.Statistics.Statistics.MaximumAbsolute(gradients_vec);
        }

        // This function changes the weights based on their gradients (RPROP)
        void Change_weights()
        {
            // insert weights into vector
            int vec_counter = 0;
            // Copying the matrices in first picks up any change made to weights since the last
            // call. The same row-major order writes them back below.
            for (int ctr1 = 0; ctr1 < weights.Count; ctr1++)
            {
                for (int ctr2 = 0; ctr2 < weights[ctr1].RowCount; ctr2++)
                {
                    for (int ctr3 = 0; ctr3 < weights[ctr1].ColumnCount; ctr3++)
                    {
                        weights_vec[vec_counter] = weights[ctr1][ctr2, ctr3];
                        vec_counter++;
                    }
                }
            }

            // Irpropplus algorithm
            for (int l = 0; l < N; l++)
            {
                // A NaN gradient makes every product comparison false. None of the three branches
                // then runs, and that weight, its rate and its old gradient stay as they were.
                if (gradients_vec[l]*gradients_old[l] > 0)
                {
                    // Rates start at 0.1, which is also lr_limit_max, so growth (0.1 × 1.2 = 0.12)
                    // is capped back to 0.1 until a sign change has lowered the rate. After one
                    // halving the rate grows 0.05, 0.06, 0.072, ...
                    learningrate[l] = Math.Min(learningrate[l] * lr_plus, lr_limit_max);
                    if (gradients_vec[l] > 0)
                    {
                        weights_vec[l] = weights_vec[l] - learningrate[l];
                    }
                    else if (gradients_vec[l] < 0)
                    {
                        weights_vec[l] = weights_vec[l] + learningrate[l];
                    }
                    gradients_old[l] = gradients_vec[l];
                }
                else if (gradients_vec[l] * gradients_old[l] < 0) // if gradients of two iterations has changed change the updatevalue
                {
                    // On a sign change the previous step is taken back first. It uses the step
                    // size still in learningrate[l], which is the size that step used. Only then
                    // is the rate halved (0.1 → 0.05, never below 1e-10). Zeroing gradients_old
                    // sends the next iteration into the zero-product branch, so the rate is
                    // neither grown nor shrunk right after a reversal.
                    if (gradients_old[l] > 0)
                    {
                        weights_vec[l] = weights_vec[l] + learningrate[l];
                    }
                    else
                    {
                        weights_vec[l] = weights_vec[l] - learningrate[l];
                    }
                    learningrate[l] = Math.Max(learningrate[l] * lr_minus, lr_limit_min);
                    gradients_old[l] = 0;
                }
                else if (gradients_vec[l] * gradients_old[l] == 0) // if current gradient is 0 time the sign of the gradient without updating old gradient
                {
                    // A zero gradient takes no step. A zero old gradient (first iteration or just
                    // after a reversal) takes a plain signed step and leaves the rate unchanged.
                    if (gradients_vec[l] > 0)
                    {
                        weights_vec[l] = weights_vec[l] - learningrate[l];
                    }
                    else if (gradients_vec[l] < 0)
                    {
                        weights_vec[l] = weights_vec[l] + learningrate[l];
                    }
                    gradients_old[l] = gradients_vec[l];
                }
            }

            // split vector into the weights
            vec_counter = 0;
            for (int ctr1 = 0; ctr1 < weights.Count; ctr1++)
            {
                for (int ctr2 = 0; ctr2 < weights[ctr1].RowCount; ctr2++)
                {
                    for (int ctr3 = 0; ctr3 < weights[ctr1].ColumnCount; ctr3++)
                    {
                        weights[ctr1][ctr2, ctr3] = weights_vec[vec_counter];
                        vec_counter++;
                    }
                }
            }
        }

        // This function is a wrapper function for iterating the calculations of the gradients and changing gradients
        public void Backward_pass()
        {
            Calc_gradient();
            // Calc_gradient reads error_mat, a and neuron_deriv from the latest Forward_pass, so
            // Forward_pass must run first in each iteration.
            Change_weights();
        }

        // This function is used to predict outputs of the network based on the new data given as input. Convoluted multidimensionality to fit structure of network
        public Matrix<double> Predict(Matrix<double> new_input_data, Matrix<double> new_output_data = null)
        {
            List<Matrix<double>> local_a = new List<Matrix<double>>();
            List<Matrix<double>> n_local = new List<Matrix<double>>();
            int new_Q = new_input_data.RowCount;
            Matrix<double> ones_local = Matrix<double>.Build.Dense(new_Q, 1, 1);

            // initialize the neuron gradient storage matrices
            for (int i = 0; i < M; i++)
            {
                if (i < M - 1)
                {
                    Matrix<double> tmp_n = Matrix<double>.Build.Dense(new_Q, num_nodes[i] + 1);
                    n_local.Add(tmp_n);
                }
                else if (i == 0)
                {
                    Matrix<double> tmp_n = new_input_data;
                    n_local.Add(tmp_n);
                }
                else
                {
                    Matrix<double> tmp_n = Matrix<double>.Build.Dense(new_Q, num_nodes[i]);
                    n_local.Add(tmp_n);
                }
            }

            // initialize the activation storage matrices
            for (int i = 0; i < M; i++)
            {
                if (i == 0)
                {
                    Matrix<double> tmp_a = ones_local.Append(new_input_data);
                    local_a.Add(tmp_a);
                }
                else
                {
                    Matrix<double> tmp_a = Matrix<double>.Build.Dense(new_Q, num_nodes[i]);
                    local_a.Add(tmp_a);
                }
            }

            // Loop through the hidden layers to determine the output
            for (int i = 0; i < M; i++)
            {
                // first matrix mult is a(0) -> a(1) therefore initially the a matrix is filled with the input data
                if (i == 0)
                {
                    local_a[i] = Matrix<double>.Build.Dense(new_Q, 1, 1).Append(new_input_data);
                    n_local[i] = new_input_data;
                }
                else if (i == M - 1) // if in output layer perform matrix multiplication and no activation function 
                {
                    if ( local_a[i-1].RowCount > 100 || local_a[i-1].ColumnCount > 100 || weights[i-1].RowCount > 100 || weights[i-1].ColumnCount > 100 )
                    {
                        n_local[i] = Large_Matrix_Mult(local_a[i - 1], weights[i - 1].Transpose());
                    }
                    else
                    {
                        n_local[i] = local_a[i - 1] * weights[i - 1].Transpose();
                    }

                    local_a[i] = n_local[i];
                }
                else // if in hidden layer perform matrix multiplication and activation function
                {
                    if (local_a[i - 1].RowCount > 100 || local_a[i - 1].ColumnCount > 100 || weights[i - 1].RowCount > 100 || weights[i - 1].ColumnCount > 100)
                    {
                        n_local[i] = Large_Matrix_Mult(local_a[i - 1], weights[i - 1].Transpose());
                    }
                    else
                    {
                        n_local[i] = local_a[i - 1] * weights[i - 1].Transpose();
                    }
                    local_a[i] = n_local[i].Map(c => activation_fn(c));

                    // add biases
                    local_a[i] = Matrix<double>.Build.Dense(new_Q, 1, 1).Append(local_a[i]);
                }
            }
            // sum of squares error against the given outputs, in the form Forward_pass returns
            if (new_output_data != null)
            {
                prediction_error = 0.5 * Math.Pow((local_a[M - 1] - new_output_data).FrobeniusNorm(), 2.0);
            }
            return local_a[M - 1];
        }
        
        // Constructor
        public NeuralNetwork(int[] numNodes, string activationFunction, Matrix<double> outside_input_data, Matrix<double> outside_output_data)
        {
            switch (activationFunction)
            {
                case "sigmoid":
                    activationFnNum = 1;
                    break;
                case "linear":
                    activationFnNum = 2;
                    break;
                case "gaussian":
                    activationFnNum = 3;
                    break;
                case "tanh":
                    activationFnNum = 4;
                    break;
                default:
                    activationFnNum = 0;
                    throw new System.ApplicationException(string.Format("Activation function must be one of sigmoid, linear, gaussian or tanh"));
            }

            input_data = outside_input_data;
            output_data = outside_output_data;
            weights = new List<Matrix<double>>();
            num_nodes = numNodes;
            a = new List<Matrix<double>>();
            n = new List<Matrix<double>>();
            neuron_deriv = new List<Matrix<double>>();
            error_mat = new DenseMatrix(output_data.RowCount, output_data.ColumnCount);

            M = numNodes.GetLength(0); // number of layers in the network
            Q = input_data.RowCount; // number of rows of the input data
            R = output_data.ColumnCount; // number of columns of the output data
            N = 0;

            lr_plus = 1.2; // learning rate multiplier for an increase
            lr_minus = 0.5; // learning rate multiplier for a decrease
            lr_limit_max = 0.1; // Maximal learning_rate
            lr_limit_min = 0.0000000001; // Minimal learning_rate

            ones = Matrix<double>.Build.Dense(Q, 1, 1);

            // Random initialization of the weight matrices
            for (int i = 0; i < M - 1; i++)
            {
                // Each weights[i] is numNodes[i+1] × (numNodes[i]+1), with column 0 as the bias. A
                // new MersenneTwister seeded with 6 is created for every layer, so runs are
                // repeatable and each matrix starts from the same sequence of standard normal
                // draws.
                Matrix<double> tmp_mat = Matrix<double>.Build.Random(numNodes[i + 1], numNodes[i] + 1, new Normal(0, 1, new MathNet.Numerics.Random.MersenneTwister(6)));
                weights.Add(tmp_mat);
                // Example: numNodes [4,3,2] gives 3·5 + 2·4 = 23 weights.
                N = N + (numNodes[i + 1] * (numNodes[i] + 1));
            }
            weights_vec = new DenseVector(N);
            gradients_old = new DenseVector(N);
            gradients_vec = new DenseVector(N);
            // Every weight starts with step size 0.1, equal to lr_limit_max.
            learningrate = new DenseVector(N).Add(.1);

            // Copy weight matrices into vector
            int counter = 0;
            for (int ctr1 = 0; ctr1 < M - 1; ctr1++)
            {
                for (int ctr2 = 0; ctr2 < weights[ctr1].RowCount; ctr2++)
                {
                    for (int ctr3 = 0; ctr3 < weights[ctr1].ColumnCount; ctr3++)
                    {
                        weights_vec[counter] = weights[ctr1][ctr2, ctr3];
                        counter++;
                    }
                }
            }

            // initialize the neuron gradient matrices
            for (int i = 0; i < M; i++)
            {
                if (i < M - 1)
                {
                    Matrix<double> a_i = Matrix<double>.Build.Dense(Q, numNodes[i] + 1);
                    n.Add(a_i);
                }
                else if (i == 0)
                {
                    Matrix<double> a_i = input_data;
                    n.Add(a_i);
                }
                else
                {
                    Matrix<double> a_i = Matrix<double>.Build.Dense(Q, numNodes[i]);
                    n.Add(a_i);
                }
            }

            // initialize the activation matrices
            for (int i = 0; i < M; i++)
            {
                if (i == 0)
                {
                    Matrix<double> a_i = ones.Append(input_data);
                    a.Add(a_i);
                }
                else
                {
                    Matrix<double> a_i = Matrix<double>.Build.Dense(Q, numNodes[i]);
                    a.Add(a_i);
                    // a[i] and neuron_deriv[i - 1] start as the same instance. Forward_pass
                    // assigns new matrices to both instead of writing into them, so they are
                    // separate after the first pass.
                    neuron_deriv.Add(a_i);

                }
            }
            // set threshold
            current_threshold = 100;
        }
    }
}
