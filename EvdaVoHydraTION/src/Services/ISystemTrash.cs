/*
 * The platform trash as removal code uses it: whether the volume holding a path has a trash, and
 * moving one file into it. NoSystemTrash and MacSystemTrash implement it.
 */
namespace EvdaVo.HydraTION.Services;

public interface ISystemTrash
{
    bool HasTrashFor(string path);

    TrashResult MoveToTrash(string path);
}
