/* Stand-in for part of macOS's /usr/lib/libobjc.dylib: objc_msgSend and object_getClass, which
   GCC's Objective-C runtime lacks (it has objc_msg_lookup, and object_getClass only inline).
   The trampoline saves every argument register, looks the method up and jumps to it with the
   registers and the stack as the caller left them. */

        .text
        .globl  objc_msgSend
        .type   objc_msgSend, %function
        .globl  object_getClass
        .type   object_getClass, %function

#if defined(__aarch64__)

objc_msgSend:
        stp     x29, x30, [sp, #-224]!
        mov     x29, sp
        stp     x0, x1, [sp, #16]
        stp     x2, x3, [sp, #32]
        stp     x4, x5, [sp, #48]
        stp     x6, x7, [sp, #64]
        str     x8, [sp, #80]
        stp     q0, q1, [sp, #96]
        stp     q2, q3, [sp, #128]
        stp     q4, q5, [sp, #160]
        stp     q6, q7, [sp, #192]
        bl      objc_msg_lookup
        mov     x16, x0
        ldp     x0, x1, [sp, #16]
        ldp     x2, x3, [sp, #32]
        ldp     x4, x5, [sp, #48]
        ldp     x6, x7, [sp, #64]
        ldr     x8, [sp, #80]
        ldp     q0, q1, [sp, #96]
        ldp     q2, q3, [sp, #128]
        ldp     q4, q5, [sp, #160]
        ldp     q6, q7, [sp, #192]
        ldp     x29, x30, [sp], #224
        br      x16

object_getClass:
        cbz     x0, 1f
        ldr     x0, [x0]
1:      ret

#elif defined(__x86_64__)

objc_msgSend:
        push    %rbp
        mov     %rsp, %rbp
        sub     $192, %rsp
        mov     %rdi, 0(%rsp)
        mov     %rsi, 8(%rsp)
        mov     %rdx, 16(%rsp)
        mov     %rcx, 24(%rsp)
        mov     %r8, 32(%rsp)
        mov     %r9, 40(%rsp)
        mov     %rax, 48(%rsp)
        movdqa  %xmm0, 64(%rsp)
        movdqa  %xmm1, 80(%rsp)
        movdqa  %xmm2, 96(%rsp)
        movdqa  %xmm3, 112(%rsp)
        movdqa  %xmm4, 128(%rsp)
        movdqa  %xmm5, 144(%rsp)
        movdqa  %xmm6, 160(%rsp)
        movdqa  %xmm7, 176(%rsp)
        call    objc_msg_lookup@PLT
        mov     %rax, %r11
        mov     0(%rsp), %rdi
        mov     8(%rsp), %rsi
        mov     16(%rsp), %rdx
        mov     24(%rsp), %rcx
        mov     32(%rsp), %r8
        mov     40(%rsp), %r9
        mov     48(%rsp), %rax
        movdqa  64(%rsp), %xmm0
        movdqa  80(%rsp), %xmm1
        movdqa  96(%rsp), %xmm2
        movdqa  112(%rsp), %xmm3
        movdqa  128(%rsp), %xmm4
        movdqa  144(%rsp), %xmm5
        movdqa  160(%rsp), %xmm6
        movdqa  176(%rsp), %xmm7
        leave
        jmp     *%r11

object_getClass:
        mov     %rdi, %rax
        test    %rdi, %rdi
        jz      1f
        mov     (%rdi), %rax
1:      ret

#else
#error "objc_msgSend: x86_64 or aarch64 only"
#endif

        .section .note.GNU-stack,"",%progbits
