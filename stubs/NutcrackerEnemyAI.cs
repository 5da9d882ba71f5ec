// Stand-in for the game's NutcrackerEnemyAI and its shotgun: not the game's code, but plain
// game-like work on the fields that the plugin's patches touch. The method bodies are laid out so
// that the instructions the transpilers replace stand at the indices they name (see src/).
using System.Collections;
using UnityEngine;
using UnityEngine.AI;

public class ShotgunItem
{
    public int scrapValue;
    public int shellsLoaded;

    /// <summary>Fires one shell and returns the shots fired.</summary>
    public int ShootGun()
    {
        shellsLoaded--;
        return 1;
    }
}

public class NutcrackerEnemyAI : MonoBehaviour
{
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool aimingGun;
    public bool isInspecting;
    public bool reloadingGun;
    public int enemyHP = 5;
    public float stunNormalizedTimer;
    public ShotgunItem gun;
    public NavMeshAgent agent = new();
    public int timesAimed;
    public int shotsFired;
    public float gunshotPitch;
    public float timeSinceSeeingTarget = 100f;
    public float timeSinceInspecting;
    public float targetDistance = 100f;
    public float patrolDistance;
    public float headAngle;
    public float kickCooldown;
    public int timesKicked;

    public void Update()
    {
        if (isEnemyDead) return;
        timeSinceSeeingTarget += Time.deltaTime;
        timeSinceInspecting += Time.deltaTime;
        // It sees a target in range unless it is turned away, inspecting.
        if (targetDistance < 30f && !isInspecting) timeSinceSeeingTarget = 0f;
        if (gun != null && gun.shellsLoaded == 0 && !reloadingGun && !aimingGun) reloadingGun = true;
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer -= Time.deltaTime / 2f;
            aimingGun = false;
            agent.speed = 0f;
            return;
        }
        switch (currentBehaviourStateIndex)
        {
            case 0:
                // Patrol: walk the route, and stop now and then to look around.
                if (isInspecting || aimingGun || reloadingGun)
                {
                    isInspecting = false;
                    aimingGun = false;
                    reloadingGun = false;
                }
                if (timeSinceSeeingTarget < 1f && gun != null && gun.shellsLoaded > 0)
                {
                    timesAimed = 0;
                    timeSinceInspecting = 0f;
                    currentBehaviourStateIndex = 2;
                }
                patrolDistance += agent.speed * Time.deltaTime;
                if (patrolDistance > 40f) patrolDistance -= 40f;
                agent.speed = 5.5f;
                if (timeSinceInspecting > 10f && currentBehaviourStateIndex == 0)
                {
                    timeSinceInspecting = 0f;
                    headAngle = 0f;
                    currentBehaviourStateIndex = 1;
                }
                break;
            case 1:
                // Inspect: stand still and turn the head, then go back to patrol.
                isInspecting = true;
                aimingGun = false;
                if (timeSinceSeeingTarget < 1f && gun != null && gun.shellsLoaded != 0)
                {
                    isInspecting = false;
                    timeSinceInspecting = 0f;
                    currentBehaviourStateIndex = 2;
                }
                // A target close by is heard even while it looks away, and it turns to it.
                if (targetDistance < 5f)
                {
                    timeSinceSeeingTarget = 0f;
                    headAngle = 0f;
                }
                // After long enough without seeing anyone, it forgets how often it aimed.
                if (timeSinceSeeingTarget > 10f && timesAimed != 0) timesAimed = 0;
                headAngle += 120f * Time.deltaTime;
                if (headAngle > 360f) headAngle -= 360f;
                agent.speed = 0f;
                if (timeSinceInspecting > 3f && currentBehaviourStateIndex == 1)
                {
                    timeSinceInspecting = 0f;
                    isInspecting = false;
                    currentBehaviourStateIndex = 0;
                }
                break;
            case 2:
                // Attack: chase the target, reloading or aiming as the gun needs.
                if (gun == null || isInspecting && timeSinceInspecting > 3f)
                {
                    isInspecting = false;
                    aimingGun = false;
                    timesAimed = 0;
                    currentBehaviourStateIndex = 0;
                }
                if (timeSinceSeeingTarget < 0.5f) headAngle = 0f;
                // While it sees the target, it gains on it by its own speed less the target's.
                if (timeSinceSeeingTarget < 0.5f && !aimingGun && !reloadingGun) targetDistance -= (agent.speed - 4.5f) * Time.deltaTime;
                if (targetDistance < 0f) targetDistance = 0f;
                if (reloadingGun) agent.speed = 0f;
                else agent.speed = 7f;
                // Where it lost the target, it looks around until it sees it again or gives up.
                if (timeSinceSeeingTarget > 5f && !isInspecting)
                {
                    isInspecting = true;
                    timeSinceInspecting = 0f;
                }
                if (isInspecting && timeSinceSeeingTarget < 0.5f) isInspecting = false;
                if (isInspecting) headAngle += 120f * Time.deltaTime;
                if (headAngle > 360f) headAngle -= 360f;
                if (timeSinceSeeingTarget > 15f)
                {
                    isInspecting = false;
                    aimingGun = false;
                    timesAimed = 0;
                    currentBehaviourStateIndex = 0;
                }
                // It raises the gun at a target in sight and in range, and lowers it once out of range.
                if (!aimingGun && !reloadingGun && gun != null && gun.shellsLoaded > 0 && timeSinceSeeingTarget < 0.5f && targetDistance < 20f)
                {
                    aimingGun = true;
                    isInspecting = false;
                    headAngle = 0f;
                }
                if (aimingGun && targetDistance > 20f) aimingGun = false;
                // Within reach it turns and kicks the target rather than shooting it.
                kickCooldown -= Time.deltaTime;
                if (targetDistance < 1.5f && kickCooldown <= 0f && !aimingGun && !reloadingGun)
                {
                    kickCooldown = 2f;
                    headAngle = 0f;
                    timeSinceSeeingTarget = 0f;
                    timesKicked++;
                }
                // Right by the target, it stands to kick instead of running on.
                if (targetDistance < 1.5f) agent.speed = 0f;
                break;
        }
    }

    public void HitEnemy(int force)
    {
        if (isEnemyDead) return;
        // A hit takes no more than the HP that is left.
        force = Mathf.Clamp(force, 0, enemyHP);
        if (isInspecting || currentBehaviourStateIndex == 2)
        {
            isInspecting = aimingGun = false;
            enemyHP -= force;
        }
        if (enemyHP <= 0) isEnemyDead = true;
    }

    public void GrabGun()
    {
        if (enemyHP <= 0 || gun != null || stunNormalizedTimer > 0f) return;
        gun = new ShotgunItem();
        gun.scrapValue = 60;
        // With a gun in hand it starts afresh, and turns on a target that it sees.
        aimingGun = false;
        reloadingGun = false;
        timesAimed = 0;
        if (timeSinceSeeingTarget < 1f && currentBehaviourStateIndex != 2)
        {
            isInspecting = false;
            headAngle = 0f;
            currentBehaviourStateIndex = 2;
        }
        gun.shellsLoaded = 2;
    }

    public void ReloadGunClientRpc()
    {
        if (isEnemyDead || gun == null || stunNormalizedTimer > 0f) return;
        // Reloading lowers the gun, and it can't kick until it is done.
        reloadingGun = true;
        isInspecting = aimingGun = false;
        if (kickCooldown < 2f) kickCooldown = 2f;
        // It turns to a target that comes close meanwhile, and means to attack it once loaded.
        if (targetDistance < 5f)
        {
            timeSinceSeeingTarget = 0f;
            headAngle = 0f;
        }
        if (timeSinceSeeingTarget < 1f && currentBehaviourStateIndex != 2)
        {
            timeSinceInspecting = 0f;
            timesAimed = 0;
            currentBehaviourStateIndex = 2;
        }
        gun.shellsLoaded = 2;
    }

    public IEnumerator ReloadGun()
    {
        if (gun == null) yield break;
        reloadingGun = true;
        isInspecting = aimingGun = false;
        // It opens the gun, loads it, and closes it again.
        yield return new WaitForSeconds(0.32f);
        if (enemyHP <= 0) yield break;
        yield return new WaitForSeconds(0.92f);
        if (isEnemyDead || gun == null)
        {
            reloadingGun = false;
            yield break;
        }
        yield return new WaitForSeconds(0.5f);
        reloadingGun = false;
    }

    public IEnumerator AimGun()
    {
        if (gun == null || gun.shellsLoaded == 0 || reloadingGun) yield break;
        aimingGun = true;
        isInspecting = false;
        timesAimed++;
        // From the third aim on, it walks while it aims.
        var navAgent = agent;
        if (timesAimed >= 3) navAgent.speed = 2.25f;
        else navAgent.speed = 0f;
        // While it raises the gun it doesn't kick.
        if (kickCooldown < 1f) kickCooldown = 1f;
        // It fires at once near death, a little early with its last shell, else after a while.
        if (enemyHP <= 1) yield return new WaitForSeconds(0.5f);
        else if (gun.shellsLoaded <= 1) yield return new WaitForSeconds(1.3f);
        else yield return new WaitForSeconds(1.75f);
        // Unless it died meanwhile, it faces the target that it sees and fires.
        if (isEnemyDead) yield break;
        headAngle = 0f;
        timeSinceSeeingTarget = 0f;
        shotsFired += gun.ShootGun();
        yield return new WaitForSeconds(0.35f);
        // It lowers the gun, may kick again, reloads it once it is empty, and cocks it.
        aimingGun = false;
        kickCooldown = 0f;
        if (gun.shellsLoaded == 0) reloadingGun = true;
        gunshotPitch = Random.Range(0.9f, 1.1f);
    }
}
