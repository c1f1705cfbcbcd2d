namespace AutomationManager.Engine.Security
{
    public interface ICertificateValidator
    {
        bool Validate(string filePath);
        bool ValidateAll(string directoryPath);
    }
}
