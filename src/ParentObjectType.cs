namespace CaoProv.Amazon.AWSIoT
{
    /// <summary>
    /// The kind of CAO object that holds a variable.
    /// </summary>
    public enum ParentObjectType
    {
        Controller,
        Extension,
        File,
        Robot,
        Task
    }
}
