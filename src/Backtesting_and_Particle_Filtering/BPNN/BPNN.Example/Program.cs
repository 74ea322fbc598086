using System;
using MathNet.Numerics.LinearAlgebra;
using BPNN;

namespace BPNN.Example
{
    // Short example: fits a small three-column series with rows 50..59 held out, then forecasts it
    class Program
    {
        static void Main()
        {
            // 60 rows: two varying columns and one constant column
            Matrix<double> data = Matrix<double>.Build.Dense(60, 3, (i, j) =>
                j == 0 ? 10 + Math.Sin(i / 3.0) : j == 1 ? 5 + 0.05 * i + Math.Cos(i / 4.0) : 7);

            ComputeNeuralNet net = new ComputeNeuralNet(data, 50);
            Console.WriteLine("OutofSampleMSE:  " + net.OutofSampleMSE);
            Console.WriteLine("OutofSampleCorr: " + net.OutofSampleCorr);

            Console.WriteLine("ForecastAhead(5):");
            Console.WriteLine(net.ForecastAhead(5).ToMatrixString());

            // scenario: column 0 given for each of the 3 forecast steps, in the data's own units
            Matrix<double> given = Matrix<double>.Build.DenseOfArray(new double[,] { { 10.5 }, { 10.8 }, { 11.0 } });
            Console.WriteLine("ForecastAhead_scenario(3, { 0 }, given):");
            Console.WriteLine(net.ForecastAhead_scenario(3, new int[] { 0 }, given).ToMatrixString());
        }
    }
}
