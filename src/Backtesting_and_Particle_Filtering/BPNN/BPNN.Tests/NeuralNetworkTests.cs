/*
 * Trains a small NeuralNetwork on a fixed nonlinear target and checks the results of its forward
 * pass, its RPROP+ backward steps and Predict. Each backward step is followed by a forward pass,
 * which returns the current error. This is the order the tests use to measure progress.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace BPNN.Tests
{
    // Tests of NeuralNetwork: forward pass, RPROP+ steps and prediction
    public class NeuralNetworkTests
    {
        /// <summary>
        /// Two inputs, four hidden nodes and one output, which match the two input columns and the
        /// one output column.
        /// </summary>
        static readonly int[] nodes = { 2, 4, 1 };

        static Matrix<double> Input(int rows)
        {
            return Matrix<double>.Build.Dense(rows, 2, (i, j) => Math.Sin(i / 4.0 + j));
        }

        static Matrix<double> Output(Matrix<double> input)
        {
            // The target includes the product of the two inputs, so a purely linear map cannot fit
            // it exactly.
            return Matrix<double>.Build.Dense(input.RowCount, 1, (i, j) => 0.5 * input[i, 0] - input[i, 0] * input[i, 1]);
        }

        [Theory]
        [InlineData("sigmoid")]
        [InlineData("linear")]
        [InlineData("gaussian")]
        [InlineData("tanh")]
        public void Backward_pass_steps_lower_the_error(string activation)
        {
            NeuralNetwork net = new NeuralNetwork(nodes, activation, Input(40), Output(Input(40)));
            double start = net.Forward_pass();
            double error = start;

            for (int k = 0; k < 30; k++)
            {
                // Each step changes the weights, and the Forward_pass after it returns the error
                // under the new weights.
                net.Backward_pass();
                error = net.Forward_pass();
            }

            // with the right gradient signs 30 RPROP+ steps cut the error over 20-fold; a wrong-signed derivative stays above that
            Assert.True(error < start / 20, activation + ": " + start + " -> " + error);
        }

        [Fact]
        public void Predict_on_the_training_input_gives_final_outputs_and_their_error()
        {
            NeuralNetwork net = new NeuralNetwork(nodes, "sigmoid", Input(40), Output(Input(40)));
            net.Forward_pass();
            net.Backward_pass();
            double error = net.Forward_pass();

            // Predict is given the same input and output that the network was trained on.
            Matrix<double> predicted = net.Predict(Input(40), Output(Input(40)));

            // Predicting on the training input must reproduce the outputs of the last forward
            // pass.
            Assert.True((predicted - net.final_outputs).FrobeniusNorm() < 1e-12);
            Assert.Equal(error, net.prediction_error, 10);
        }

        [Fact]
        public void Forward_pass_on_more_than_100_rows_agrees_with_the_plain_product()
        {
            // both networks start from the same seeded weights; 250 rows go through the block multiplication
            NeuralNetwork large = new NeuralNetwork(nodes, "sigmoid", Input(250), Output(Input(250)));
            // Each generated row depends only on its row index, so the first 100 rows of
            // Input(250) equal Input(100).
            NeuralNetwork small = new NeuralNetwork(nodes, "sigmoid", Input(100), Output(Input(100)));
            large.Forward_pass();
            small.Forward_pass();

            // Comparing the first 100 outputs checks that the path for more than 100 rows gives
            // the same result as the plain product.
            Assert.True((large.final_outputs.SubMatrix(0, 100, 0, 1) - small.final_outputs).FrobeniusNorm() < 1e-12);
        }
    }
}
