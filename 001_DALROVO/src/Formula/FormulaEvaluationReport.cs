namespace TelnoLio.Formula
{
    /// <summary>
    /// What an evaluation ran into. Succeeded is false after a missing formula, a bad expression or
    /// an unknown name; Message then says which.
    /// </summary>
    public struct FormulaEvaluationReport
    {
        public bool Succeeded;
        public string Message;

        public static FormulaEvaluationReport Success => new FormulaEvaluationReport { Succeeded = true, Message = string.Empty };

        public static FormulaEvaluationReport Failure(string message) => new FormulaEvaluationReport { Succeeded = false, Message = message };
    }
}
