/*
 * Plain mutable record grouping a prefab and its icon, health, stamina and burn-time amounts, and
 * display names.
 */
namespace Vorehalla.Data;

internal sealed class CreatureBonus
{
    public string Prefab;
    public string IconPrefab;
    public int IconPrefabHash;
    public float Health;
    public float Stamina;
    public float BurnTime;
    public string CreatureName;
    public string IconName;
}
