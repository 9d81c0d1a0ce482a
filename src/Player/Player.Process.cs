using Godot;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.World;

namespace QubeQraft.Player;

/// Sterowanie i ruch gracza (FPS), item w ręce, atak, blokowanie, szybki czat.
public partial class Player
{
    public override void _Process(double delta)
    {
        var dt=(float)delta;
        if (_attackQueued)
        {
            _attackWindup-=dt;
            // The hit lands only after the windup, using the slot saved when the swing began.
            if (_attackWindup<=0f){_attackQueued=false;TryAttack(_attackSlot);}
        }
        UpdateCasting(dt);
        UpdateCharging(dt);
        UpdateMeleeCharge(dt);
        UpdateCastLight(dt);
        UpdateCheatGesture(dt);
        UpdatePortalTravel(dt);
        UpdateBlockHighlight();
        UpdateHandLightProximity(dt);
        UpdateBreaking(dt);
        UpdateTargetMarker();
        UpdateBodyYaw(dt);
        if (Character!=null)
        {
            Character.RegenTick(dt);
            UpdateRealmInfection(dt);
            UpdateBars();
            if ((object)CharacterPanel!=null && CharacterPanel.Visible)CharacterPanel.Refresh(Character);
        }
        if (_toastTimer>0f)
        {
            _toastTimer-=dt;
            if (_toastTimer<=0f && ToastLabel!=null)ToastLabel.Visible=false;
        }
        UpdateFormState();
        _poseAccum+=dt;
        if (_poseAccum>=PoseInterval)
        {
            _poseAccum=0f;
            // Pose, quest position and outfit go out at most 20 times a second (every 0.05 s), not
            // every frame.
            Net?.SubmitPose(GlobalPosition, Rotation.Y, (ushort)RightHandItem.Id, (ushort)LeftHandItem.Id);
            Quests?.OnReached(GlobalPosition);
            // Wygląd: zsynchronizuj do pozostałych graczy (tylko przy zmianie — bez spamu).
            var lk=Character?.OutfitKey??"";
            // _lastSentOutfit changes only when SubmitOutfit returns true, so a failed send is
            // tried again on the next tick.
            if (lk!=_lastSentOutfit && Net!=null && Net.SubmitOutfit(lk)) _lastSentOutfit=lk;
        }
    }

    /// Przyjmij formę moba/potwora.
    /// Forma wygasa, gdy skończy się czar (UpdateFormState).
    private void EnterForm(QubeQraft.Spells.SpellDefinition sp)
    {
        if (Character==null || string.IsNullOrEmpty(sp?.FormOutfit))return;
        // The own outfit is saved only when no form is active, so moving from one form to another
        // still returns to the real outfit.
        if (_formSpell==null)_formBaseOutfit=Character.OutfitKey; // zapamiętaj własny strój
        _formSpell=sp.Key;
        Character.OutfitKey=sp.FormOutfit;
        RebuildBodyModel();
    }

    private void UpdateFormState()
    {
        if (_formSpell==null || Character==null)return;
        // While the spell's buff is present the form stays; when it goes, the saved outfit comes
        // back.
        if (Character.HasBuffFrom(_formSpell))return;     // forma trwa, dopóki trwa buff czaru
        Character.OutfitKey=_formBaseOutfit;              // zdejmij formę po czasie
        _formSpell=null;_formBaseOutfit=null;
        RebuildBodyModel();
        ShowToast("Wracasz do własnej postaci.");
    }

    // ---------------------------------------- Celowanie: patrzenie, blok ---

    /// True, gdy celujesz w blok.
    public bool TryGetAimBlock(out Vector3I block)=>RaycastVoxel(out block,out _);

    private bool RaycastVoxel(out Vector3I hit,out Vector3I before)
    {
        hit=default;before=default;
        if (World==null || _head==null)return false;
        var ray=VoxelRay.FromHead(_head,Reach);
        if (!ray.Valid)return false;
        var origin=_head.GlobalPosition;
        // Same direction the voxel ray walks; used only to test the narrow prop box inside a hit
        // cell.
        var dirRay=(-_head.GlobalTransform.Basis.Z).Normalized();
        while (ray.Next())
        {
            ushort id=World.GetBlock(ray.Cell.X,ray.Cell.Y,ray.Cell.Z);
            if (id==0)continue;
            // Cells that are neither solid, plants nor props (sign, torch, ladder) let the ray
            // through, so such blocks are never aimed at.
            if (!Blocks.IsSolid(id) && !Blocks.IsPlant(id) && !Blocks.IsProp(id))continue;
            // Prop z wąskim polem celowania: promień obok niego leci dalej.
            if (Blocks.IsProp(id) && PropAimBox(id,out var pmin,out var pmax,out bool seeThrough) && seeThrough)
            {
                var bc=new Vector3(ray.Cell.X,ray.Cell.Y,ray.Cell.Z);
                // Missing the narrow column means looking past it, so the walk goes on to the next
                // cell instead of stopping on the prop.
                if (!RayHitsBox(origin,dirRay,bc+pmin,bc+pmax,Reach))continue;
            }
            hit=ray.Cell;before=ray.Prev;return true;
        }
        return false;
    }

    /// Pole celowania propa: wąski słupek 0.32×1×0.32 w środku komórki.
    /// Zwraca też, czy promień może przejść obok niego.
    private static bool PropAimBox(ushort id,out Vector3 min,out Vector3 max,out bool seeThrough)
    {
        var bid=(BlockId)id;
        // Only these two props use the narrow 0.34..0.66 column; every other prop returns false
        // and is aimed at as a full cell.
        if (bid==BlockId.TowerPlatform || bid==BlockId.ProceduralObelisk)
        { min=new Vector3(0.34f,0,0.34f); max=new Vector3(0.66f,1,0.66f); seeThrough=true; return true; }
        min=Vector3.Zero; max=Vector3.One; seeThrough=false; return false;
    }

    private static bool RayHitsBox(Vector3 o,Vector3 d,Vector3 bmin,Vector3 bmax,float maxDist)
    {
        // Slab test: [t0,t1] is the part of the ray inside all three slabs, clipped to 0..maxDist,
        // so a box behind the head or past reach counts as a miss.
        float t0=0f,t1=maxDist;
        for (int i=0;i<3;i++)
        {
            float oo=o[i],dd=d[i],lo=bmin[i],hi=bmax[i];
            // An axis with near-zero direction never changes along the ray, so the origin must
            // already lie inside that slab or the box is missed; this also avoids dividing by
            // zero.
            if (Mathf.Abs(dd)<1e-8f){if (oo<lo||oo>hi)return false;continue;}
            float inv=1f/dd,a=(lo-oo)*inv,b=(hi-oo)*inv;
            // Entry and exit swap when the ray runs toward negative values on this axis.
            if (a>b){float tmp=a;a=b;b=tmp;}
            t0=Mathf.Max(t0,a);t1=Mathf.Min(t1,b);
            if (t0>t1)return false;
        }
        return true;
    }

    // ------------------------------------------- Kopanie trzymanym iteme ---

    private ItemType HeldTool=>Inventory?.Get(_miningSlot).Type is {IsTool:true} t ? t : null;

    /// Slot kopiący: najpierw ręka pod LMB, potem pod RMB; na dotyku — ręka pod LMB.
    private int MiningSlot()
    {
        if (BuilderMouseClaimed)return -1;
        // The LMB hand is checked first; a hand that holds spells, shields, buckets, blocks and
        // the like never mines, so the other button's hand may be used.
        if (LmbDown && !HandBlocksMining(LmbSlot))return LmbSlot;
        if (RmbDown && !HandBlocksMining(RmbSlot))return RmbSlot;
        return _touchBreak ? LmbSlot : -1;
    }

    private void UpdateBreaking(float dt)
    {
        if (_creativeBreakCd>0f)_creativeBreakCd-=dt;
        var slot=MiningSlot();
        bool want=!InventoryOpen && !InputBlocked && slot>=0;
        if (World==null || !want){CancelBreak();return;}
        _miningSlot=slot;
        if (!RaycastVoxel(out var blockPos,out _)){CancelBreak();return;}
        ushort id=World.GetBlock(blockPos.X,blockPos.Y,blockPos.Z);
        if (id==0){CancelBreak();return;}
        // Chroniony teren: nie kopiesz — komunikat raz na cel.
        if (Net!=null && !Net.CanLocalPlayerEdit(blockPos.X,blockPos.Y,blockPos.Z))
        { if (blockPos!=_protectedWarnCell){_protectedWarnCell=blockPos;ShowToast("Ten teren jest chroniony");} CancelBreak();return; }
        // Progress restarts whenever the aimed cell or its block id changes, so it never carries
        // over to another block.
        if (!_hasBreakTarget || blockPos!=_breakTarget || id!=_breakId)
        { _hasBreakTarget=true;_breakTarget=blockPos;_breakId=id;_breakProgress=0f; }
        // Animacja kopania — ciągła, niezależna od postępu (ukop) bloku.
        _miningSwingTimer-=dt;
        if (_miningSwingTimer<=0f)
        {
            SwingHand(slot==_leftSlot);
            Audio.SoundManager.Instance?.Play(IsSoftDigBlock(id)
                ? Audio.SoundManager.Sfx.DigDirt
                : Audio.SoundManager.Sfx.Dig);
            // A fixed 0.3 s sets the swing interval, so the swing rhythm follows that value and not
            // the block's break time.
            _miningSwingTimer=0.3f; // machnięcia powtarzają się, aż przestaniesz kopać
        }
        var tool=HeldTool;
        // Creative needs zero time, so breaking waits only for the cooldown below.
        float need=_mode==GameMode.Creative ? 0f : QubeQraft.Items.ItemsDb.BreakTime(Blocks.Get(id),tool);
        if (need>0f)need*=Professions?.BreakTimeMul(((BlockId)id).ToString())??1f;
        _breakProgress+=dt;
        if (_breakProgress>=need)
        {
            // Progress stays at or above need and the block breaks on the first frame the cooldown
            // runs out.
            if (_mode==GameMode.Creative && _creativeBreakCd>0f)
                return; // tryb twórczy: odstęp między wykopami — kontynuuj postęp
            BreakBlock(blockPos,id,tool);
            if (_mode==GameMode.Creative)
                _creativeBreakCd=CreativeBreakInterval;
            CancelBreak();
        }
        else
        {
            // A need of 0 shows a full bar rather than dividing by zero.
            float p=need>0f ? _breakProgress/need : 1f;
            ShowBreakBar(p);
            UpdateCrackOverlay(blockPos,p);
        }
    }

    private static bool IsSoftDigBlock(ushort id)
        => id==(ushort)BlockId.Dirt || id==(ushort)BlockId.Grass
        || id==(ushort)BlockId.Sand || id==(ushort)BlockId.Snow;

    private void BreakBlock(Vector3I pos,ushort id,ItemType tool)
    {
        // Pędzel: kopiesz prostokąt bloków w płaszczyźnie ściany (szerokość×wysokość).
        int bw=BrushW(),bh=BrushH();
        if (bw>1 || bh>1)
        {
            // The ray runs again because the aim may have moved since the target was locked; with
            // no hit the face counts as horizontal (normal +Y).
            var nrm=RaycastVoxel(out var aimHit,out var aimBefore) ? aimBefore-aimHit : new Vector3I(0,1,0); // normalna celowanej ściany
            var (eu,ev)=PlaneAxes(nrm);
            for (int du=0;du<bw;du++)
                for (int dv=0;dv<bh;dv++)
                {
                    // Centres the brush on the aimed cell: with bw=3 the offsets are -1,0,1; with
                    // an even bw=2 they are 0,1, so the extra row goes toward the positive axis.
                    var p=pos+eu*(du-(bw-1)/2)+ev*(dv-(bh-1)/2);
                    // The centre cell goes through the SubmitEdit below, so it is skipped here to
                    // avoid sending it twice.
                    if (p==pos)continue; // centralny kopany standardową ścieżką (drop)
                    // Extra brush cells are only sent as edits: no drop, no durability and no
                    // profession roll, and protected or empty cells are skipped.
                    if (World.GetBlock(p.X,p.Y,p.Z)!=0
                        && (Net==null || Net.CanLocalPlayerEdit(p.X,p.Y,p.Z)))
                        Net?.SubmitEdit(p.X,p.Y,p.Z,(ushort)BlockId.Air);
                }
        }
        // Klient nie lokalnie-przewiduje usunięcia bloku; wysyła intent do serwera.
        Net?.SubmitEdit(pos.X,pos.Y,pos.Z,(ushort)BlockId.Air);
        SpawnBlockShatter(new Vector3(pos.X+0.5f,pos.Y+0.5f,pos.Z+0.5f),id);
        Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.BlockBreak);
        AddShake(0.018f);
        if (_mode==GameMode.Creative)return; // nic nie wypada do ekwipunku w twórczym.
        var drop=QubeQraft.Items.ItemsDb.DropFor((BlockId)id,tool);
        if (Professions!=null)
        {
            var hr=Professions.OnHarvest(((BlockId)id).ToString(),_harvestRng);
            if (hr.Matched)
            {
                // Bonus items only come with a non-empty base drop and use its id; rare items are
                // given even without a base drop.
                if (hr.BonusCount>0 && !drop.IsEmpty)Inventory?.Add(ItemStack.Of(drop.Id,hr.BonusCount));
                if (hr.RareItemId>0){Inventory?.Add(ItemStack.Of((QubeQraft.Items.ItemId)(ushort)hr.RareItemId,1));Quests?.OnItemGained(hr.RareItemId,1);}
                if (hr.Leveled)ShowToast((QubeQraft.Professions.ProfessionDb.Get(hr.ProfessionKey)?.DisplayName??hr.ProfessionKey)+": nowy poziom!");
            }
        }
        if (!drop.IsEmpty)
        {
            // With no inventory all of the drop counts as lost, so the quest below gets
            // drop.Count-rest = 0.
            int rest=Inventory?.Add(drop)??drop.Count;
            if (rest>0)ShowToast("Ekwipunek pełny — surowiec przepadł!");
            Quests?.OnItemGained((ushort)drop.Id,drop.Count-rest); // cele „Zbierz” liczą tylko to, co weszło
        }
        else if (Blocks.Get(id).RequiresToolForDrop)
        {
            string need=Blocks.Get(id).PreferredTool switch
            { ToolClass.Pickaxe=>"kilofa",ToolClass.Axe=>"siekiery",ToolClass.Shovel=>"łopaty",_=>"narzędzia" };
            ShowToast($"Bez {need} w kopiącej ręce blok nie wypada");
        }
        // Narzędzia tracą trwałość także za kopanie niewłaściwego surowca — inaczej nieskończone.
        if (tool!=null)Inventory?.DamageTool(_miningSlot);
    }

    // ----------------------------------- Atak i użycie przedmiotów w ręce ---

    private int LmbSlot=>Settings.SwapHands ? _selectedSlot : _leftSlot;
    private int RmbSlot=>Settings.SwapHands ? _leftSlot : _selectedSlot;
    private bool LmbIsLeft=>!Settings.SwapHands;
    private ItemStack RightHandItem=>Inventory?.Get(_selectedSlot) ?? ItemStack.Empty;
    private ItemStack LeftHandItem=>Inventory?.Get(_leftSlot) ?? ItemStack.Empty;

    /// Ręka z czarem, tarczą, aktem własności, zapalnikiem portalu, wiadrem,
    /// bronią z ładowaniem albo blokiem do postawienia nie kopie.
    private bool HandBlocksMining(int slot)
    {
        if (Inventory!=null && Inventory.HasSpell(slot))return true;
        if (IsShield(slot))return true;
        var st=Inventory?.Get(slot) ?? ItemStack.Empty;
        if (st.Id==ItemId.ClaimDeed || st.Id==ItemId.PortalIgniter)return true;
        if (st.Id==ItemId.EmptyBucket || st.Id==ItemId.WaterBucket || st.Id==ItemId.LavaBucket || st.Id==ItemId.MilkBucket)return true;
        var t=st.Type;
        if (t!=null && IsChargeWeapon(t))return true; // broń z ładowaniem (miecz, sztylet)
        return t is {IsPlaceable:true};
    }

    /// Kliknięcie ręką (BL = lewa ręka, BP = prawa): czar / jedzenie / blok / narzędzie / broń.
    private void UseHand(int slot,bool leftHand)
    {
        if (BuilderClickHook!=null && BuilderClickHook(leftHand==LmbIsLeft))return;
        // Czar i przedmioty do spożycia omijają blokadę ręki.
        bool consumable=Inventory!=null
                        && (Inventory.HasSpell(slot) || Inventory.Get(slot).Type is {IsConsumable:true});
        if (!consumable && IsHandBlocked(leftHand))
        { Hotbar?.FlashBlocked(leftHand);return; }
        if (CastHandSpell(slot))
        {
            SwingHand(leftHand); // czar rzucony — machnięcie ręką
            return;
        }
        if (IsShield(slot))return; // tarcza — tylko blokuje w walce; pod klikiem interakcji nic nie robi
        var st=Inventory?.Get(slot) ?? ItemStack.Empty;
        if (st.Id==ItemId.ClaimDeed)
        { CreateClaimAtAim(); return; }
        if (st.Id==ItemId.PortalIgniter)
        { SwingHand(leftHand); IgnitePortalAtAim(); return; }
        // Milk is not a fluid to pour: it goes on to the consumable path below.
        if (st.Id==ItemId.EmptyBucket || st.Id==ItemId.WaterBucket || st.Id==ItemId.LavaBucket)
        { UseBucket(slot,leftHand); return; }
        var t=st.Type;
        // Bread first tries to feed an animal and is eaten only if that fails.
        if (st.Id==ItemId.Bread && TryFeedAnimal(slot,leftHand))return; // karmienie przed zwykłym zużyciem żywności
        if (t is {IsConsumable:true}){Consume(slot,t,leftHand);return;}
        if (t is {IsPlaceable:true})
        {
            _lastPlaceLeft=leftHand;
            // A block is used up only when placing succeeds and the mode is not Creative.
            if (TryPlaceBlock(t) && _mode!=GameMode.Creative)Inventory.ConsumeOne(slot);
            return;
        }
        // Broń z ładowaniem (miecz, sztylet): trzymaj przycisk — obrażenia rosną z czasu ładowania.
        if (IsChargeWeapon(t))
        {
            // No new charge starts during a cooldown, a queued swing or an ongoing charge.
            if (_attackCooldown>0f || _attackQueued || _meleeChargeSlot>=0)return;
            _meleeChargeSlot=slot;_meleeChargeLeft=leftHand;_meleeChargeTime=0f;
            ShowCastBar(0f,"Ciężki atak");
            return;
        }
        if (_attackCooldown>0f || _attackQueued)return;
        // Szybkość ataku z przedmiotu (AttackSpeed) — bez niego: ręka.
        float period=t!=null && t.AttackSpeed>0f ? t.AttackSpeed : 1.6f;
        // period is attacks per second, held at least 0.2, so cooldown is at most 5 s; e.g.
        // AttackSpeed 2 gives cd 0.5 s and a windup of 0.225 s.
        float cd=1f/Mathf.Max(0.2f,period);
        _attackHandLeft=leftHand;_attackSlot=slot;
        _attackWindup=cd*0.45f;_attackCooldown=cd;
        StartSwing(leftHand,cd,0.45f);
        PlaySwingSfx(leftHand);
        _attackQueued=true;
        Audio.MusicManager.Instance?.CombatPing();
    }

    private void PlaySwingSfx(bool leftHand)
    {
        var kind=leftHand ? _kindLeft : _kindRight;
        Audio.SoundManager.Instance?.Play(kind switch
        {
            WeaponKind.Axe or WeaponKind.Pickaxe => Audio.SoundManager.Sfx.SwingHeavy,
            WeaponKind.Bow                       => Audio.SoundManager.Sfx.BowShoot,
            _                                    => Audio.SoundManager.Sfx.SwingLight,
        });
    }

    /// Spożycie itemu w ręce: zdrowie, mana, wytrzymałość, buff.
    private void Consume(int slot,ItemType t,bool leftHand)
    {
        if (Character==null)return;
        bool used=false;
        if (t.RestoreHealth>0 && Character.Health<Character.MaxHealth)
        { Character.Health=Mathf.Min(Character.MaxHealth,Character.Health+t.RestoreHealth);used=true; }
        if (t.RestoreMana>0 && Character.Mana<Character.MaxMana)
        { Character.Mana=Mathf.Min(Character.MaxMana,Character.Mana+t.RestoreMana);used=true; }
        if (t.RestoreStamina>0 && Character.Stamina<Character.MaxStamina)
        { Character.Stamina=Mathf.Min(Character.MaxStamina,Character.Stamina+t.RestoreStamina);used=true; }
        if (!string.IsNullOrEmpty(t.BuffStat) && t.BuffDuration>0f)
        {
            Character.AddBuff(t.BuffStat,t.BuffAmount,t.BuffDuration,$"potion_{(ushort)t.Id}");
            StatusBar?.Show(Character.Buffs);
            used=true;
        }
        // If nothing could be restored or buffed, the item is not used up.
        if (!used){ShowToast($"{t.Name} — pełne");return;}
        if (_mode!=GameMode.Creative)Inventory.ConsumeOne(slot);
        UpdateBars();
        SwingHand(leftHand);
        var lname=t.Name?.ToLowerInvariant() ?? "";
        // Potions are told apart by restoring mana or by words in their name; all else plays the
        // food sound.
        bool isPotion=t.RestoreMana>0 || lname.Contains("mikstur") || lname.Contains("eliksir")
                      || lname.Contains("antidot") || lname.Contains("napój");
        Audio.SoundManager.Instance?.Play(isPotion
            ? Audio.SoundManager.Sfx.Drink
            : Audio.SoundManager.Sfx.Eat);
        ShowToast(t.Name);
    }

    private static bool IsChargeWeapon(ItemType type)
        => type!=null && !type.IsTool && type.StatBonuses!=null && type.StatBonuses.ContainsKey("attack");

    /// Akt własności: prośba do serwera o słup działki na celowanym bloku.
    private void CreateClaimAtAim()
    {
        if (RaycastVoxel(out var cell, out _))
            Net?.RequestPlaceClaimPost(cell.X, cell.Y, cell.Z);
    }

    // -------------------------- Interakcja z otoczeniem (drzwi i skrzynie) --

    private static bool IsDoorBlock(ushort id)
        => Blocks.IsClosedDoor(id) || Blocks.IsOpenDoor(id)
        || id==(ushort)BlockId.VaultDoorOpen
        || id==(ushort)BlockId.RealmDoorOpen;
    private static bool IsContainerBlock(ushort id)=>id==(ushort)BlockId.Chest || id==(ushort)BlockId.VaultChest;

    /// Tabliczka pod celownikiem.
    private bool TryFindSign(out Vector3I cell)
    {
        cell=default;
        if (World==null)return false;
        if (TryGetAimBlock(out var a) && World.GetBlock(a.X,a.Y,a.Z)==(ushort)BlockId.Sign)
        { cell=a;return true; }
        return false;
    }

    /// Ustaw kierunek patrzenia w stopniach: yaw ciała, pitch głowy.
    public void SetLook(float yawDeg,float pitchDeg)
    {
        Rotation=new Vector3(0f,Mathf.DegToRad(yawDeg),0f); // yaw = FPS ciało
        _pitch=Mathf.DegToRad(pitchDeg);
        if (_head!=null)_head.Rotation=new Vector3(_pitch,0,0);
    }

    /// Kontener pod celownikiem.
    private bool TryFindChest(out Vector3I cell)
    {
        cell=default;
        if (World==null)return false;
        if (TryGetAimBlock(out var a) && IsContainerBlock(World.GetBlock(a.X,a.Y,a.Z)))
        { cell=a;return true; }
        return false;
    }

    /// Drzwi pod celownikiem albo tuż przed graczem (~2 m).
    private bool TryFindDoor(out Vector3I cell)
    {
        cell=default;
        if (World==null)return false;
        if (TryGetAimBlock(out var a) && IsDoorBlock(World.GetBlock(a.X,a.Y,a.Z)))
        { cell=a;return true; }
        // Fallback search over a 5×4×5 box around the feet (y -1..+2) picks the door nearest by
        // squared distance.
        int fx=Mathf.FloorToInt(GlobalPosition.X),fy=Mathf.FloorToInt(GlobalPosition.Y),fz=Mathf.FloorToInt(GlobalPosition.Z);
        int best=int.MaxValue;bool found=false;
        for (int dx=-2;dx<=2;dx++)
            for (int dy=-1;dy<=2;dy++)
                for (int dz=-2;dz<=2;dz++)
                {
                    int x=fx+dx,y=fy+dy,z=fz+dz;
                    if (!IsDoorBlock(World.GetBlock(x,y,z)))continue;
                    int d2=dx*dx+dy*dy+dz*dz;
                    if (d2<best){best=d2;cell=new Vector3I(x,y,z);found=true;}
                }
        return found;
    }

    // ------------------------------------- Wymiary: portal energetyczny ---

    /// Rozpal portal: celujesz w ramę wymiaru, a puste wnętrze zamkniętej ramy wypełnia się portalem.
    /// Rama definiuje wymiar.
    private void IgnitePortalAtAim()
    {
        if (World==null || Net==null)return;
        if (World.Dimension!=0) // 0 = Overworld
        { ShowToast("Portale otwierasz tylko w Overworldzie.");return; }
        if (!RaycastVoxel(out var hit,out var before))return;
        ushort frame=World.GetBlock(hit.X,hit.Y,hit.Z);
        if (DimensionDb.ByFrame(((BlockId)frame).ToString())==null)
        { ShowToast("Rozpal portal, celując w ramę portalu (np. z obsydianu).");return; }
        // The cell in front of the frame face must be air to seed the fill.
        if (World.GetBlock(before.X,before.Y,before.Z)!=(ushort)BlockId.Air)return;
        if (TryFillPortal(before,frame))Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.Place);
        else ShowToast("Rama nie jest zamknięta — domuruj lukę (wystarczy rama 4×5).");
    }

    /// Flood-fill 2D w płaszczyźnie prostopadłej do X albo do Z; wnętrze od 2 do 24 komórek.
    private bool TryFillPortal(Vector3I seed,ushort frameId)
        => FloodFillPortal(seed,true,frameId) || FloodFillPortal(seed,false,frameId);

    private bool FloodFillPortal(Vector3I seed,bool normalX,ushort frameId)
    {
        var n1=new[]{new Vector3I(0,1,0),new Vector3I(0,-1,0),new Vector3I(0,0,1),new Vector3I(0,0,-1)};
        var n2=new[]{new Vector3I(0,1,0),new Vector3I(0,-1,0),new Vector3I(1,0,0),new Vector3I(-1,0,0)};
        var nbrs=normalX ? n1 : n2;
        var center=new System.Collections.Generic.HashSet<Vector3I>();
        var seen=new System.Collections.Generic.HashSet<Vector3I>();
        var stack=new System.Collections.Generic.Stack<Vector3I>();
        stack.Push(seed);
        while (stack.Count>0)
        {
            var c=stack.Pop();
            // Cells reached twice are skipped, so the stack stays bounded even though neighbours
            // are pushed again.
            if (!seen.Add(c))continue;
            ushort id=World.GetBlock(c.X,c.Y,c.Z);
            if (id==frameId)continue; // brzeg
            if (id!=(ushort)BlockId.Air)return false;
            center.Add(c);
            // The search stops once the air region passes 24 cells, so it never floods open space.
            if (center.Count>24)return false; // portal zbyt duży
            foreach (var d in nbrs)stack.Push(c+d);
        }
        // A one-cell gap is not a portal; the region needs at least 2 cells.
        if (center.Count<2)return false;
        foreach (var c in center)
            foreach (var d in nbrs)
            {
                var q=c+d;
                if (center.Contains(q))continue;
                // Each edge cell of the region must be this same frame block; any other block
                // means the ring is open.
                if (World.GetBlock(q.X,q.Y,q.Z)!=frameId)return false; // dziura w ramie
            }
        // All cells are sent to the server only after the whole ring checks out, so a failed check
        // places nothing.
        foreach (var c in center)Net.SubmitEdit(c.X,c.Y,c.Z,(ushort)BlockId.Portal);
        return true;
    }

    /// Dev: zleć podróż tego klienta do wymiaru o podanym indeksie (wykonane w UpdatePortalTravel).
    public void DevClientTravel(int dim){ _devClientTravelDim=dim; }

    private void UpdatePortalTravel(float dt)
    {
        if (Net==null || World==null)return;
        if (_travelPending)return;
        // Dev: klient (nie host) sam rusza do zleconego wymiaru.
        if (_devClientTravelDim!=0 && !Net.IsHost && World.Active)
        {
            var target=QubeQraft.World.DimensionDb.ByIndex(_devClientTravelDim);
            _devClientTravelDim=0;
            if (target!=null)
            {
                // The Overworld seed is captured once, before the first departure, so later
                // dimensions use the Overworld seed and not their own.
                if (_overworldSeed==long.MinValue)_overworldSeed=World.BaseSeed;
                DepartToDimension(target);
                return;
            }
        }
        _portalCooldown=Mathf.Max(0f,_portalCooldown-dt);
        int fx=Mathf.FloorToInt(GlobalPosition.X);
        int fy=Mathf.FloorToInt(GlobalPosition.Y+0.9f); // wysokość tułowia
        int fz=Mathf.FloorToInt(GlobalPosition.Z);
        bool inPortal=World.GetBlock(fx,fy,fz)==(ushort)BlockId.Portal;
        // Travel fires only on the frame the torso cell enters a portal, not while standing in it.
        if (inPortal && !_inPortalBlock && _portalCooldown<=0f)TravelThroughPortal(new Vector3I(fx,fy,fz));
        _inPortalBlock=inPortal;
    }

    private void TravelThroughPortal(Vector3I portalCell)
    {
        if (_overworldSeed==long.MinValue)_overworldSeed=World.BaseSeed;
        if (World.Dimension==0) // 0 = Overworld
        {
            // Wymiar z ramy, w którą weszliśmy; bez pary — pierwszy zdefiniowany; w trybie twórczym bez opłaty.
            var target=DetectPortalFrame(portalCell) ?? FirstDimension();
            if (target==null){ShowToast("Nie zdefiniowano żadnych wymiarów.");return;}
            int fee=_mode==GameMode.Creative ? 0 : target.PortalFeeOrDefault;
            if (fee>0)
            {
                // A short cooldown and the in-portal flag stop the message from repeating each
                // frame.
                if (Character!=null && Character.Balance("marks")<fee)
                { ShowToast($"Potrzebujesz {fee} marek, by przejść portalem.");_portalCooldown=1.5f;_inPortalBlock=true;return; }
                // A huge cooldown holds the player in place until the dialog sets a real cooldown
                // or departs.
                _portalCooldown=999f;_inPortalBlock=true; // czekaj na decyzję w oknie opłaty
                ConfirmPortalFee(target,fee);
                return;
            }
            DepartToDimension(target);
        }
        else DepartToOverworld();
    }

    /// Potwierdzenie płatnego wejścia do wymiaru.
    private void ConfirmPortalFee(QubeQraft.World.DimensionDefinition dim,int fee)
    {
        InputBlocked=true;Input.MouseMode=Input.MouseModeEnum.Visible;
        string name=string.IsNullOrEmpty(dim.DisplayName)?"innego wymiaru":dim.DisplayName;
        long have=Character?.Balance("marks")??0;
        var dlg=new ConfirmationDialog
        {
            Title="Przejście przez portal",
            DialogText=$"Wejście do „{name}” kosztuje {fee} marek (masz {have}).\nPrzejść?",
            OkButtonText="Przejdź",
            CancelButtonText="Zostań",
            ProcessMode=ProcessModeEnum.Always,
        };
        dlg.Confirmed+=() =>
        {
            dlg.QueueFree();
            ClosePortalPrompt();
            // The balance is checked again on confirm because it may have changed while the dialog
            // was open.
            if (Character!=null && !Character.TrySpend("marks",fee))
            {
                ShowToast($"Potrzebujesz {fee} marek, by przejść portalem.");
                _portalCooldown=1.5f; // _inPortalBlock zostaje true — trzeba wyjść i wejść ponownie
                return;
            }
            RefreshWalletHud();
            DepartToDimension(dim);
        };
        dlg.Canceled+=() =>
        {
            dlg.QueueFree();
            ClosePortalPrompt();
            // On cancel, the in-portal flag stays set, so the player has to step out and back in
            // to see the prompt again.
            _portalCooldown=1.0f;
            ShowToast("Zostajesz — portal nieopłacony.");
        };
        AddChild(dlg);
        dlg.PopupCentered();
    }

    private void ClosePortalPrompt()
    {
        InputBlocked=false;
        RecaptureMouse();
    }

    /// Przejdź do wymiaru z definicji (ziarno = ziarno Overworldu XOR sól wymiaru).
    private void DepartToDimension(QubeQraft.World.DimensionDefinition dim)
    {
        int idx=dim.Index;
        // XOR with the dimension's salt gives each dimension its own seed from one Overworld seed.
        long seed=_overworldSeed ^ dim.SeedSalt;
        var theme=QubeQraft.World.WorldGenerator.ThemeFromKey(dim.Generator);
        ushort frame=QubeQraft.World.Blocks.IdFromName(dim.FrameBlock);
        // An unknown frame name falls back to obsidian.
        if (frame==0)frame=(ushort)BlockId.Obsidian;
        string msg=string.IsNullOrEmpty(dim.ArriveMessage)?"Przechodzisz przez portal.":dim.ArriveMessage;
        // Saves the spot where the player left so the return lands by this portal.
        _overworldReturn=GlobalPosition; // powrót przy tym portalu
        BeginDimensionSwitch(idx,seed,theme,frame,msg,"Wracasz do Overworldu.");
    }
}
