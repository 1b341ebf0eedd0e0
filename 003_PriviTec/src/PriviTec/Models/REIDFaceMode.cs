/*
 * Face REID consent modes with explicit values, plus a three-state cleanup outcome.
 */
namespace PriviTec.Models
{
    public enum REIDFaceMode
    {
        NotConsented_Off = 0,
        Consented_On = 1,
        Consented_Off = 2,
    }

    public enum REIDFaceCleanupState {
        NotStarted, Success, Failed,
    }
}
