/*
 * A creatable config asset that times repeated formula evaluation: RunTest calls Test _iterations
 * times inside a stopwatch, and each Test evaluates Formula against GameValueContext.Instance,
 * passing 0f, and discards the result and report.
 */
using System;
using System.Diagnostics;
using TelnoLio.Formula;
using Debug = UnityEngine.Debug;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "BenchMark", menuName = "POB/BenchMark")]
    public class BenchMarker : ConfigBase
    {
        [Range(1, 1000000)]
        [SerializeField]
        private float _iterations;

        public FormulaAsset Formula;

        private float priceResult;
        private float powerResult;

        public void RunTest()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            stopwatch.Start();
            // The float count is compared directly, so a fractional value such as 2.5 runs three
            // iterations (0, 1, 2).
            for (int i = 0; i < _iterations; i++)
            {
                Test();
            }

            stopwatch.Stop();
        }

        private void Test()
        {
            FormulaEvaluationReport report;
            PobFormulaEvaluation.EvaluateOrDefault(Formula, GameValueContext.Instance, 0f, out report);
        }
    }
}
