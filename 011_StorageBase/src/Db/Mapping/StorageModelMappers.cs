using DapperExtensions.Mapper;
using StorageBase.Db.Model;

namespace StorageBase.Db.Mapping
{
    // Mapped as the site's default mapper maps them (the plural of the class name); the site's self
    // test (SelfTester) needs a mapper of their own for every model it checks.
    public class AccessdescriptorMapper : PluralizedAutoClassMapper<Accessdescriptor> { }

    public class FileMapper : PluralizedAutoClassMapper<File> { }

    public class FolderMapper : PluralizedAutoClassMapper<Folder> { }

    public class GroupMapper : PluralizedAutoClassMapper<Group> { }

    public class MWTaskMapper : PluralizedAutoClassMapper<MWTask> { }

    public class PartMapper : PluralizedAutoClassMapper<Part> { }

    public class StorageMapper : PluralizedAutoClassMapper<Storage> { }

    public class TaskUserMapper : PluralizedAutoClassMapper<TaskUser> { }

    public class WorkUnitMapper : PluralizedAutoClassMapper<WorkUnit> { }
}
