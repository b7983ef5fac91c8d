namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(18)]
    public class V18AddIndexOnRegistry : DbUpdate
    {
        public override void Run()
        {

            // This is the index that step 20 drops again.
            RunSql( 
@"CREATE INDEX IF NOT EXISTS Registry_FiletypeAndStatus ON Registry(FileType, Status)");
        }
    }
}
