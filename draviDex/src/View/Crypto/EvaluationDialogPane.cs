namespace draviDex.View.Crypto
{
    /// <summary>
    /// The pane EvaluationInfoDialog opens on.
    /// </summary>
    public enum EvaluationDialogPane
    {
        EnterLicense
    }
}
