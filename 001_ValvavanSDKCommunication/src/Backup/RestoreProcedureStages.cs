/*
 * Lists restore progress stages in order from 0: reading the backup, erasing storage, then seven
 * table writes before Finished at 11.
 */
namespace Valvavan.SDK.Communication.Backup
{
    public enum RestoreProcedureStages
    {
        Starting,
        BackupDataReading,
        StorageErasing,
        StartingWriting,
        FirstTableWriting,
        SecondTableWriting,
        ThirdTableWriting,
        FourthTableWriting,
        FifthTableWriting,
        SixthTableWriting,
        SeventhTableWriting,
        Finished
    }
}
