/*
 * An error that can render its own message in any language pack, so an API answer can show it in
 * the user's language instead of the exception's fixed text.
 */
namespace EvdaVo.HydraTION.I18n;

public interface ILocalizedError
{
    string Render(I18nPack pack);
}
