// Stand-in for the game's cart: PhysGrabCart and its State.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A cart with a body that forces can push. Not held it locks its wheels (high drag); held it rolls freely. Objects in
/// the box of its "inCart" child are listed in itemsInCart and carried along: they ride with the cart and do not fall
/// through its floor.
/// </summary>
public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled, Pulling }

    public State currentState = State.Locked;
    public State previousState = State.Locked;
    public bool isSmallCart;
    public Transform inCart;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int haulCurrent;
    public float lockedDrag = 5f;
    static readonly Collider[] hits = new Collider[128];

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Wire(); }

    void Start() { Wire(); }

    void Wire()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        if (!inCart) inCart = transform.Find("In Cart");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) StateLogic();
        if (currentState == State.Locked && physGrabObject) physGrabObject.OverrideDrag(lockedDrag, 0.1f);
        CartContents();
    }

    /// <summary>Held → Handled; let go → Locked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateLogic()
    {
        bool held = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
        if (held && currentState != State.Handled) StateSwitch(State.Handled);
        else if (!held && currentState != State.Locked) StateSwitch(State.Locked);
    }

    public void StateSwitch(State _state)
    {
        if (_state == currentState) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("StateSwitchRPC", RpcTarget.All, (int)_state);
        else StateSwitchRPC((int)_state);
    }

    [PunRPC]
    public void StateSwitchRPC(int _state, PhotonMessageInfo _info = default)
    {
        previousState = currentState;
        currentState = (State)_state;
    }

    /// <summary>Lists what lies in the cargo box and keeps it in the cart.</summary>
    void CartContents()
    {
        itemsInCart.Clear();
        haulCurrent = 0;
        if (!inCart) return;
        BoxCollider box = inCart.GetComponent<BoxCollider>();
        if (!box) return;
        Vector3 half = Vector3.Scale(box.size, inCart.lossyScale) * 0.5f;
        Vector3 center = inCart.TransformPoint(box.center);
        // The query reaches a little below the floor so that objects sinking through it are caught.
        int count = Physics.OverlapBoxNonAlloc(center - inCart.up * 0.15f, half + new Vector3(0f, 0.15f, 0f), hits, inCart.rotation, -1, QueryTriggerInteraction.Ignore);
        float floor = center.y - half.y;
        Vector3 cartVelocity = rb ? rb.linearVelocity : Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            PhysGrabObject item = hits[i] ? hits[i].GetComponentInParent<PhysGrabObject>() : null;
            hits[i] = null;
            if (!item || item == physGrabObject || item.dead || itemsInCart.Contains(item) || item.GetComponent<PhysGrabCart>()) continue;
            itemsInCart.Add(item);
            ValuableObject valuable = item.GetComponent<ValuableObject>();
            if (valuable) haulCurrent += Mathf.RoundToInt(valuable.dollarValueCurrent);
            if (!item.rb || item.rb.isKinematic || item.grabbed) continue;
            Vector3 velocity = item.rb.linearVelocity;
            // Cargo rides along horizontally and rests on the cart floor.
            velocity.x = Mathf.Lerp(velocity.x, cartVelocity.x, 0.5f);
            velocity.z = Mathf.Lerp(velocity.z, cartVelocity.z, 0.5f);
            if (item.rb.position.y < floor)
            {
                Vector3 position = item.rb.position;
                position.y = floor;
                item.rb.position = position;
                item.transform.position = position;
                if (velocity.y < cartVelocity.y) velocity.y = cartVelocity.y;
            }
            item.rb.linearVelocity = velocity;
        }
    }
}
