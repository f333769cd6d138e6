/*
 * Tests the scene-side MonoBehaviours by building small GameObject trees and running frames
 * through TestGame: chef and customer animation helpers, SceneObjectController's order, alpha,
 * rotation and mesh calls, SpeedUpEffect's moving lines, SpriteWhiting's pulse, and the
 * camera-scale, camera-texture and default-scene loaders. Animated gives each clip an end event so
 * the chef helper can chain clips.
 */
using Anima2D;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SceneTests
{
    public SceneTests() { TestGame.Reset(); }

    // A clip of half a second whose last frame reports its end to OnAnimationPlayFinish, as the chef's clips do.
    private static Animation Animated(GameObject go, params string[] clips)
    {
        // The stringParameter carries the clip name, so the receiver knows which clip finished.
        var animation = go.AddComponent<Animation>();
        foreach (var name in clips)
        {
            var clip = new AnimationClip { name = name, length = 0.5f };
            clip.AddEvent(new AnimationEvent { time = 0.5f, functionName = "OnAnimationPlayFinish", stringParameter = name });
            animation.AddClip(clip, name);
        }
        return animation;
    }

    [Theory]
    [InlineData(1, "selected", "make_food")]
    [InlineData(0, "selected", "idle")]
    [InlineData(0, "make_food_before", "make_food")]
    public void ChefChainsTheNextClipWhenOneFinishes(int state, string first, string next)
    {
        var chef = new GameObject("chef");
        var animation = Animated(chef, "selected", "make_food", "idle", "make_food_before");
        var helper = chef.AddComponent<AnimationHelperChef>();
        helper.SetState(state);
        helper.Play(first);
        // Twenty frames run past the half-second clip, so its finish event has fired and the next
        // clip is playing.
        TestGame.Frames(20);
        Assert.True(animation.IsPlaying(next));
    }

    [Fact]
    public void ChefResetsThePreviousClipAndCustomerPlays()
    {
        var chef = new GameObject("chef");
        var animation = Animated(chef, "idle", "make_food");
        var helper = chef.AddComponent<AnimationHelperChef>();
        helper.Play("idle");
        TestGame.Frames(3);
        helper.Play("make_food");
        // Switching clips rewinds the previous clip to time 0 and disables it, not just stopping
        // it.
        Assert.Equal(0f, animation["idle"].time);
        Assert.False(animation["idle"].enabled);
        Assert.True(animation.IsPlaying("make_food"));

        var customer = new GameObject("customer");
        var customerAnimation = Animated(customer, "walk");
        customer.AddComponent<AnimationHelperCustomer>().Play("walk");
        Assert.True(customerAnimation.IsPlaying("walk"));
    }

    [Fact]
    public void SceneObjectControllerOffsetsOrdersAndAlphaFromTheirFirstSeenValues()
    {
        var root = new GameObject("table");
        var body = new GameObject("object", typeof(Animator), typeof(SpriteRenderer));
        body.transform.SetParent(root.transform);
        var top = new GameObject("top", typeof(SpriteRenderer));
        top.transform.SetParent(body.transform);
        var mesh = new GameObject("mesh", typeof(SpriteMeshInstance), typeof(SkinnedMeshCombiner));
        mesh.transform.SetParent(root.transform);
        var sprite = body.GetComponent<SpriteRenderer>();
        sprite.sortingOrder = 5;
        sprite.color = new Color(1, 1, 1, 0.8f);
        top.GetComponent<SpriteRenderer>().sortingOrder = 32000;
        mesh.GetComponent<SpriteMeshInstance>().sortingOrder = 3;
        var controller = root.AddComponent<SceneObjectController>();
        Assert.Same(body.GetComponent<Animator>(), controller.animator);

        // The offset is added to each renderer's first-seen order, not to its current one: after
        // 1000 and then 10, the body sprite is 5 + 10 = 15, not 1015.
        controller.SetSortOrder(1000);
        controller.SetSortOrder(10);
        Assert.Equal(15, sprite.sortingOrder);
        controller.SetSortOrder(1000);
        // 32000 + 1000 overflows the short range, so the top sprite is clamped to 32767.
        Assert.Equal(short.MaxValue, top.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Equal(1003, mesh.GetComponent<SpriteMeshInstance>().sortingOrder);
        // The mesh instance gets 3 + 1000, while the SkinnedMeshCombiner receives the offset 1000
        // as is.
        Assert.Equal(1000, mesh.GetComponent<SkinnedMeshCombiner>().SortingOrder);

        // Alpha likewise scales the first-seen 0.8, so after 0.5 and then 0.25 the sprite alpha is
        // 0.8 × 0.25 = 0.2; the combiner gets 0.25 directly.
        controller.SetAlpha(0.5f);
        controller.SetAlpha(0.25f);
        Assert.Equal(0.2f, sprite.color.a, 3);
        Assert.Equal(0.25f, mesh.GetComponent<SkinnedMeshCombiner>().alpha);

        // SetRotate(true) flips the animated body 180° around Y.
        controller.SetRotate(true);
        Assert.Equal(Quaternion.Euler(0, 180, 0), body.transform.localRotation);
        controller.ForceUpdateMesh();
        // ForceUpdateMesh bumps the mesh instance's meshVersion from 0 to 1.
        Assert.Equal(1, mesh.GetComponent<SpriteMeshInstance>().meshVersion);
    }

    [Fact]
    public void SpeedUpEffectRaisesItsChildrenAndWrapsThem()
    {
        var effect = new GameObject("speed").AddComponent<SpeedUpEffect>();
        for (int i = 0; i < 3; i++) new GameObject("line").transform.SetParent(effect.transform);
        // One short frame places each child line somewhere between beginPosY and hidePosY.
        TestGame.Frames(1, 0.01f);
        foreach (Transform line in effect.transform)
            Assert.InRange(line.localPosition.y, effect.beginPosY, effect.hidePosY);
        var first = effect.transform.GetChild(0);
        // From -100, half a second moves the line to -50, a rise of 100 units per second.
        first.localPosition = new Vector3(0, -100, 0);
        TestGame.Frames(1, 0.5f);
        Assert.Equal(-50f, first.localPosition.y, 3);
        // A further second carries the line past the end of its range, and it is wrapped to
        // exactly beginPosY.
        TestGame.Frames(1, 1f);
        Assert.Equal(effect.beginPosY, first.localPosition.y);
    }

    [Fact]
    public void SpriteWhitingPulsesWithinItsBoundsAndStopRestores()
    {
        var go = new GameObject("dish", typeof(SpriteRenderer));
        var whiting = go.AddComponent<SpriteWhiting>();
        var sprite = go.GetComponent<SpriteRenderer>();
        whiting.Play();
        float low = 1, high = 0;
        // Sixty frames of 0.05 s cover three seconds of pulsing, while the lowest and highest red
        // values are tracked.
        for (int i = 0; i < 60; i++)
        {
            TestGame.Frames(1, 0.05f);
            low = Mathf.Min(low, sprite.color.r);
            high = Mathf.Max(high, sprite.color.r);
        }
        // Red dips to between 0.55 and 0.7 and peaks between 1 and 1.15.
        Assert.InRange(low, 0.55f, 0.7f);
        Assert.InRange(high, 1f, 1.15f);
        whiting.Stop();
        // Stop sets the colour back to plain white, and ChangeWhite(0.5) sets each RGB channel to
        // 0.5 while keeping alpha at 1.
        Assert.Equal(Color.white, sprite.color);
        whiting.ChangeWhite(0.5f);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1), sprite.color);
    }

    [Fact]
    public void CameraScaleCameraTextureAndDefaultScene()
    {
        var scaled = new GameObject("customers").AddComponent<ScaleWithCamera>();
        new GameObject("guest").transform.SetParent(scaled.transform);
        // With the camera scale at 2, the child's x and y scale become 1.6 after one frame while z
        // stays 1.
        TouchMgr._scale = 2;
        TestGame.Frames(1);
        Assert.Equal(new Vector3(1.6f, 1.6f, 1), scaled.transform.GetChild(0).localScale);

        var texture = new RenderTexture(64, 64, 0);
        var fix = new GameObject("animCam").AddComponent<UIAnimCamFix>();
        fix.animCamTex = texture;
        TestGame.Frames(1);
        // UIAnimCamFix hands its texture to the Camera on the same object.
        Assert.Same(texture, fix.GetComponent<Camera>().targetTexture);

        new GameObject("loader").AddComponent<LoadDefaultScene>();
        TestGame.Frames(1);
        // Loading the default scene replaces the active scene, so objects made earlier, such as
        // customers, are gone.
        Assert.Equal("default", SceneManager.GetActiveScene().name);
        Assert.Null(GameObject.Find("customers"));
    }
}
